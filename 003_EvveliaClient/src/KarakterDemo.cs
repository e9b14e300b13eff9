using System;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

/// <summary>Gösterim sahneleri için karakter ve NPC yapımcısı — oyuncular, satıcılar ve kalabalık.</summary>
public static class KarakterDemo
{
    /// <summary>Kalabalığın arkasına dizilen NPC'ler (model, görünen ad, varlık türü).</summary>
    public static readonly (string Model, string Nick, EntityKind Type)[] Npcs =
    {
        ("tuccar_kutlu_bay", "Tüccar Kutlu Bay", EntityKind.Merchant),
        ("tuccar_ayaz_hatun", "Tüccar Ayaz Hatun", EntityKind.Merchant),
        ("san_agasi_alpagu", "Şan Ağası Alpagu", EntityKind.Merchant),
        ("demirci_kuyas_usta", "Demirci Kuyaş Usta", EntityKind.Merchant),
        ("ak_yilkici_tarpan", "Yılkıcı Tarpan", EntityKind.Merchant),
        ("ak_ambarci_saruk", "Ambarcı Saruk Ata", EntityKind.Merchant),
        ("ak_ulak_capar", "Ulak Çapar", EntityKind.Merchant),
        ("ak_ayaz_ata", "Ayaz Ata", EntityKind.QuestGiver),
        ("ak_kam_isil_ana", "Kam Işıl Ana", EntityKind.QuestGiver),
        ("boz_kara_boke", "Kara Böke", EntityKind.QuestGiver),
        ("boz_kam_tolun_hatun", "Kam Tolun Hatun", EntityKind.QuestGiver),
        ("ak_toren_beyi", "Töre Beyi Atmaca", EntityKind.QuestGiver),
        ("ak_coban_bozkir", "At Çobanı Bozkır", EntityKind.QuestGiver),
        ("yayla_kartalci", "Kartalcı Doğan", EntityKind.QuestGiver),
    };

    /// <summary>Sentetik varlık kimlikleri — 9000'den başlar.</summary>
    static long _id = 9000;

    /// <summary>NPC yapımcısı — tarafı model önekinden (<c>boz_</c>) çıkarır.</summary>
    public static Avatar Npc(Node3D parent, (string Model, string Nick, EntityKind Type) n, Vector3 at, float yaw)
    {
        // Side comes only from the model prefix: any model not starting with "boz_" counts as Ak,
        // whatever the entity type.
        var side = n.Model.StartsWith("boz_", StringComparison.Ordinal) ? Side.BozkurtBoylari : Side.AkBoylar;
        // Every call consumes a fresh id from the shared counter, so NPCs and players built here
        // never collide with each other. They start at 9000 and are never reset.
        var info = new Shared.Protocol.EntityInfo(_id++, n.Nick, side, default(CharacterClass), 10,
            new Shared.Protocol.Vec3(at.X, at.Y, at.Z), yaw, Shared.Protocol.MoveState.Idle, n.Type, n.Model, 100, 100, null);
        // isLocal is false for every demo entity. The transform is set after creation, so the
        // position and yaw given here win over whatever Create applied from the info.
        var npc = Avatar.Create(info, isLocal: false);
        npc.Position = at;
        npc.Rotation = new Vector3(0, yaw, 0);
        parent.AddChild(npc);
        return npc;
    }

    /// <summary>Yerel oyuncu karakterini kurar.</summary>
    public static Avatar Hero(Node3D parent, CharacterClass cls, Side side, Vector3 at, float yaw, int level = 1, byte bodyType = 0)
    {
        // The counter is advanced before the summary is built, so the summary receives the value
        // after the one kept in id.
        var id = _id++;
        var summary = new Shared.Protocol.CharacterSummary(_id, cls.ToString(), side, cls, level, 1);
        var hero = Avatar.CreateLocal(id, summary, bodyType);
        hero.Position = at;
        hero.Rotation = new Vector3(0, yaw, 0);
        parent.AddChild(hero);
        return hero;
    }

    /// <summary>Uzak oyuncu karakterini kurar ve parti üyeliğini işaretler.</summary>
    public static Avatar Remote(Node3D parent, CharacterClass cls, Side side, Vector3 at, float yaw, int level, byte bodyType, string name, bool party)
    {
        // Remote players carry an empty model string. The model then comes from class, side and
        // body type rather than a named prefab.
        var info = new Shared.Protocol.EntityInfo(_id++, name, side, cls, level,
            new Shared.Protocol.Vec3(at.X, at.Y, at.Z), yaw, Shared.Protocol.MoveState.Idle, EntityKind.Player, "", 100, 100, null);
        var avatar = Avatar.Create(info, isLocal: false, bodyType);
        avatar.Position = at;
        avatar.Rotation = new Vector3(0, yaw, 0);
        parent.AddChild(avatar);
        // Party membership is set after AddChild, once the avatar is in the tree.
        avatar.SetPartyMember(party);
        return avatar;
    }

    /// <summary>Altı oyuncu (iki taraf, üç sınıf) ve arkalarında NPC sıraları; yükseklik <paramref name="ground"/>'dan alınır.</summary>
    public static void Crowd(Node3D world, Vector3 origin, Func<float, float, float> ground)
    {
        var classes = new[] { CharacterClass.Alp, CharacterClass.Mergen, CharacterClass.Kam };
        for (var i = 0; i < 6; i++)
        {
            // The six players stand in one row 1.2 m apart along X, from origin.X to origin.X +
            // 6.0. Height is sampled per spot so uneven ground is followed.
            var at = origin + new Vector3(i * 1.2f, 0, 0);
            at.Y = ground(at.X, at.Z);
            // Indices 0–2 are Ak and 3–5 are Boz, and each side gets Alp, Mergen and Kam in that
            // order. Odd indices use body type 1 and even indices are party members, so both
            // bodies and both party states appear on each side.
            var m = Remote(world, classes[i % 3], i < 3 ? Side.AkBoylar : Side.BozkurtBoylari,
                at, Mathf.Pi, 10, (byte)(i % 2 == 1 ? 1 : 0), $"Yiğit {i + 1}", i % 2 == 0);
            // Ak wears armour tier 1 on all four slots and Boz wears tier 2, so the sides are told
            // apart by gear.
            var t = (sbyte)(i < 3 ? 1 : 2);
            m.SetArmor(new ArmorLook(t, t, t, t, Shared.ItemRarity.Good));
        }
        for (var i = 0; i < Npcs.Length; i++)
        {
            // NPCs fill rows of 7 behind the players. Row 0 is at Z −1.6 and row 1 at −3.1, so the
            // 14 entries make two full rows. A 15th entry would start a third row at −4.6.
            var at = origin + new Vector3((i % 7) * 1.2f, 0, -1.6f - ((i / 7) * 1.5f));
            at.Y = ground(at.X, at.Z);
            Npc(world, Npcs[i], at, Mathf.Pi);
        }
    }
}
