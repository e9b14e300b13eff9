// Stand-in for the game's server: characters, entities and zones (in memory only).
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

/// <summary>A character of an account; lives as long as the server process.</summary>
public sealed partial class Character
{
    public const int BagSize = 30;

    public Character(long id, long account, string name, Side side, CharacterClass cls, byte body)
    {
        Id = id; AccountId = account; Name = name; Side = side; Class = cls; BodyType = body;
    }

    public long Id { get; }
    public long AccountId { get; }
    public string Name { get; }
    public Side Side { get; }
    public CharacterClass Class { get; }
    public byte BodyType { get; }
    public int Level { get; set; } = 1;
    public long Xp { get; set; }
    public long Gold { get; set; }
    public long San { get; set; }
    public int ZoneId { get; set; } = 1;
    public (float X, float Z)? Position { get; set; }
    public float Rotation { get; set; }
    public string? PathId { get; set; }
    public string? Cape { get; set; }
    public string? Title { get; set; }
    public int[] Allocated { get; } = new int[5];
    public ItemSlotInfo?[] Bag { get; } = new ItemSlotInfo?[BagSize];
    public ItemSlotInfo?[] Equipment { get; } = new ItemSlotInfo?[11];

    public int FreePoints => Math.Max(0, (Level - 1) * Content.PointsPerLevel - Allocated.Sum());

    public CharacterSummary Summary() => new(Id, Name, Side, Class, Level, ZoneId,
        Equipment.OfType<ItemSlotInfo>().Select(e => Content.Item(e.TemplateId) is { } t
            ? new GearPiece(t.Slot, t.Id, t.Rarity, t.LevelReq) : default).Where(g => g.TemplateId != null).ToArray(),
        PathId, BodyType);

    public InventoryFull Inventory() => new(Bag.OfType<ItemSlotInfo>().ToArray(), Equipment.OfType<ItemSlotInfo>().ToArray(),
        Gold, San, Cape, Title, null, BagSize);

    /// <summary>Puts items in the bag, stacking first; the changed slots, or null when it doesn't fit.</summary>
    public List<ItemSlotInfo>? Give(string templateId, int quantity, int upgrade = 0)
    {
        var t = Content.Item(templateId) ?? throw new ArgumentException(templateId);
        var plan = (ItemSlotInfo?[])Bag.Clone();
        var changed = new List<int>();
        int left = quantity;
        if (t.MaxStack > 1)
            for (int i = 0; i < plan.Length && left > 0; i++)
                if (plan[i] is { } s && s.TemplateId == templateId && s.Quantity < t.MaxStack && s.Upgrade == upgrade)
                {
                    int add = Math.Min(left, t.MaxStack - s.Quantity);
                    plan[i] = s with { Quantity = s.Quantity + add };
                    left -= add;
                    changed.Add(i);
                }
        for (int i = 0; i < plan.Length && left > 0; i++)
            if (plan[i] == null)
            {
                int add = Math.Min(left, Math.Max(1, t.MaxStack));
                plan[i] = new ItemSlotInfo(ItemContainer.Bag, i, Guid.NewGuid(), templateId, add, upgrade);
                left -= add;
                changed.Add(i);
            }
        if (left > 0) return null;
        Array.Copy(plan, Bag, plan.Length);
        return changed.Select(i => Bag[i]!.Value).ToList();
    }

    public int Count(string templateId) => Bag.OfType<ItemSlotInfo>().Where(s => s.TemplateId == templateId).Sum(s => s.Quantity);

    /// <summary>How an emptied slot travels in InventoryUpdate (quantity 0).</summary>
    public static ItemSlotInfo Emptied(ItemContainer container, int slot) => new(container, slot, Guid.Empty, "", 0);

    /// <summary>Takes up to <paramref name="quantity"/> from a bag slot (all when 0); the slot as it is now.</summary>
    public ItemSlotInfo TakeFromSlot(int slot, int quantity = 0)
    {
        var s = Bag[slot] ?? throw new ArgumentException("empty slot");
        if (quantity <= 0 || quantity >= s.Quantity) { Bag[slot] = null; return Emptied(ItemContainer.Bag, slot); }
        Bag[slot] = s with { Quantity = s.Quantity - quantity };
        return Bag[slot]!.Value;
    }

    /// <summary>Takes <paramref name="quantity"/> of a template from the bag; the changed slots, or null
    /// (and nothing taken) when there are not that many.</summary>
    public List<ItemSlotInfo>? Take(string templateId, int quantity)
    {
        if (Count(templateId) < quantity) return null;
        var changed = new List<ItemSlotInfo>();
        for (int i = 0; i < Bag.Length && quantity > 0; i++)
            if (Bag[i] is { } s && s.TemplateId == templateId)
            {
                int take = Math.Min(quantity, s.Quantity);
                changed.Add(TakeFromSlot(i, take));
                quantity -= take;
            }
        return changed;
    }

    public int FreeSlot() => Array.FindIndex(Bag, s => s == null);
}

public abstract class Entity
{
    protected Entity(string name, EntityKind kind, string template)
    {
        Name = name; Kind = kind; TemplateId = template;
    }

    public long Id { get; set; }
    public Zone Zone { get; set; } = null!;
    public string Name { get; protected set; }
    public EntityKind Kind { get; }
    public string TemplateId { get; }
    public float X { get; set; }
    public float Z { get; set; }
    public float Rotation { get; set; }
    public MoveState State { get; set; }
    public virtual Side Side => Side.None;
    public virtual CharacterClass Class => CharacterClass.None;
    public virtual int Level => 1;
    public int Hp { get; set; } = 100;
    public int MaxHp { get; set; } = 100;
    public bool Dead => Hp <= 0;

    public float DistanceTo(float x, float z) => MathF.Sqrt((X - x) * (X - x) + (Z - z) * (Z - z));
    public float DistanceTo(Entity e) => DistanceTo(e.X, e.Z);

    public virtual EntityInfo Info() => new(Id, Name, Side, Class, Level, new Vec3(X, float.NaN, Z), Rotation, State,
        Kind, TemplateId, Hp, MaxHp);

    public EntityState Snapshot() => new(Id, new Vec3(X, float.NaN, Z), Rotation, State);

    public virtual void Update(double dt) { }
}

public sealed partial class Player : Entity
{
    public Player(Game game, Session? session, Character c) : base(c.Name, EntityKind.Player, "")
    {
        Game = game; Session = session; Character = c;
    }

    public Game Game { get; }
    public Session? Session { get; }
    public Character Character { get; }
    public uint AckSeq { get; private set; }
    public override Side Side => Character.Side;
    public override CharacterClass Class => Character.Class;
    public override int Level => Character.Level;

    public override EntityInfo Info() => base.Info() with
    {
        Cape = Character.Cape, Title = Character.Title, BodyType = Character.BodyType, Mount = MountId,
    };

    /// <summary>The client predicts its own movement; the stand-in accepts it within the map.</summary>
    public void Move(MoveInput mi)
    {
        if (mi.Seq <= AckSeq && AckSeq - mi.Seq < uint.MaxValue / 2) return;
        AckSeq = mi.Seq;
        if (Dead) return;
        X = Math.Clamp(mi.Position.X, 0, Content.MapSize);
        Z = Math.Clamp(mi.Position.Z, 0, Content.MapSize);
        Rotation = mi.Rotation;
        State = mi.State;
    }

    public PlayerStats Stats()
    {
        var c = Character;
        return new PlayerStats(c.Level, c.Xp, Content.XpToNext(c.Level), Hp, MaxHp, 100, 100, 10 + c.Level * 2, 5,
            0.05f, 1f, Class == CharacterClass.Alp ? 2.5f : 18f, Content.SkillsOf(c.Class, c.Level),
            Content.BaseStats(c.Class).Zip(c.Allocated, (a, b) => a + b).ToArray(), c.Allocated.ToArray(),
            c.FreePoints, 100, 0.3f, c.San, new int[Content.SkillsOf(c.Class, c.Level).Length]);
    }
}

/// <summary>An NPC or creature placed by the zone's content.</summary>
public sealed partial class Npc : Entity
{
    public Npc(Content.Spawn spawn) : base(spawn.Name, spawn.Kind, spawn.Template)
    {
        Home = spawn;
        X = spawn.X;
        Z = spawn.Z;
        Rotation = spawn.Rotation;
        Hp = MaxHp = spawn.Hp;
    }

    public Content.Spawn Home { get; }
    public override Side Side => Home.Side;
    public override int Level => Home.Level;
    double _wanderAt;
    (float X, float Z)? _goal;

    /// <summary>Creatures wander near their spawn point; nothing else moves.</summary>
    public override void Update(double dt)
    {
        if (Kind != EntityKind.Monster || Dead) return;
        if (_goal is not { } g)
        {
            State = MoveState.Idle;
            if (Zone.Game.Now < _wanderAt) return;
            float a = Random.Shared.NextSingle() * MathF.Tau, r = Random.Shared.NextSingle() * Home.Wander;
            _goal = (Home.X + MathF.Cos(a) * r, Home.Z + MathF.Sin(a) * r);
            return;
        }
        float dx = g.X - X, dz = g.Z - Z, d = MathF.Sqrt(dx * dx + dz * dz), step = 1.6f * (float)dt;
        if (d <= step)
        {
            X = g.X; Z = g.Z; _goal = null;
            _wanderAt = Zone.Game.Now + 3 + Random.Shared.NextDouble() * 5;
            return;
        }
        X += dx / d * step; Z += dz / d * step;
        Rotation = Formulas.YawFromDirection(dx, dz);
        State = MoveState.Walk;
    }
}

public sealed partial class Zone
{
    readonly Dictionary<long, Entity> _entities = new();
    long _nextId = 1;

    public Zone(Game game, int id)
    {
        Game = game;
        Id = id;
        foreach (var s in Content.SpawnsOf(id)) Add(new Npc(s), s.X, s.Z, s.Rotation);
    }

    public Game Game { get; }
    public int Id { get; }
    public IEnumerable<Entity> Entities => _entities.Values;
    public IEnumerable<Player> Players => _entities.Values.OfType<Player>();
    public Entity? Find(long id) => _entities.GetValueOrDefault(id);

    public void Add(Entity e, float x, float z, float rotation)
    {
        e.Id = _nextId++;
        e.Zone = this;
        e.X = x; e.Z = z; e.Rotation = rotation;
        _entities[e.Id] = e;
        var spawn = new EntitySpawn(new[] { e.Info() });
        foreach (var p in Players) if (p != e) Game.Send(p, spawn);
    }

    public void Remove(Entity e)
    {
        if (!_entities.Remove(e.Id)) return;
        var leave = new EntityLeave(new[] { e.Id });
        foreach (var p in Players) Game.Send(p, leave);
    }

    public void Update(double dt)
    {
        foreach (var e in _entities.Values.ToArray()) e.Update(dt);
        if (!Players.Any()) return;
        var states = _entities.Values.Select(e => e.Snapshot()).ToArray();
        foreach (var p in Players) Game.Send(p, new Snapshot(Game.Tick, p.AckSeq, states));
    }
}
