/*
 * Tests the post window (Ulak), both alone and in full letter exchanges against a live server. The
 * offline test feeds a hand-built ItemState and MailOpen into a PostWindow and checks the
 * attachment rules and the postage sums it shows. The end-to-end letter test signs in one account
 * with two characters: the first sends gold and items, logs out, and the second takes them from
 * the inbox. The helpers Enter and OpenPost are meant to be called in that order: reach the world,
 * wait for the inventory, then walk to the post and open it. The whole flow also runs as the
 * "--ulak" smoke mode.
 */
using Evvelia.Client;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;
using Godot;
using LiteNetLib;

namespace Evvelia.Tests;

/// <summary>The post (Ulak) and the travel fires.</summary>
[Collection("client")]
public class MailTests
{
    [Fact]
    public void Ulak_PostRefusesSelf_FireIsDiscovered_TravelPaysAndArrives_EndToEnd()
    {
        using var server = new GameServer();
        var output = Run.Smoke(server, "smoke_ulak", "--ulak", 120);
        Assert.Contains("ret=self", output);
    }

    /// <summary>
    /// The id doubles as the template's name, and only the type and the stack size change between
    /// calls, so the item rules below depend on type alone.
    /// </summary>
    static ItemTemplateInfo Template(string id, ItemType type, int stack = 1) =>
        new(id, id, "", type, EquipSlot.None, ItemRarity.Common, Array.Empty<CharacterClass>(), 1, default, stack, 10, 2, null, "");

    static void Type(LineEdit field, string text)
    {
        field.Text = text;
        // Setting Text from code does not raise Godot's TextChanged, so the signal is emitted by
        // hand to let the window react as it would to typing.
        field.EmitSignal(LineEdit.SignalName.TextChanged, text);
    }

    [Fact]
    public void PostWindow_TakesPostageFromMailOpen_AllowsFourAttachments_AndNeedsRecipientAndGold()
    {
        using var c = new ClientTree();
        c.Step(3);
        var items = new ItemState();
        items.SetCatalog(new ItemCatalog(new[]
        {
            Template("kimiz", ItemType.Consumable, 20), Template("kurt_postu", ItemType.Junk, 20),
            Template("boz_at", ItemType.Mount), Template("muhur", ItemType.Quest),
        }));
        // Seven filled bag slots, 0 to 6, each holding 2; index 5 is the mount, 6 is the quest
        // item, and every higher index is empty.
        var bag = new[] { "kimiz", "kurt_postu", "kimiz", "kurt_postu", "kimiz", "boz_at", "muhur" }
            .Select((id, i) => new ItemSlotInfo(ItemContainer.Bag, i, Guid.NewGuid(), id, 2)).ToArray();
        items.SetFull(new InventoryFull(bag, Array.Empty<ItemSlotInfo>(), 30, 0, null, null, null, 30));
        var post = new PostWindow { Items = items };
        c.Tree.Root.AddChild(post);
        c.Step();

        // The MailOpen gives postage 15 and 5 akçe per attachment, the two numbers the cost texts
        // below are built from.
        post.Open(new MailOpen(7, "Ulak Tan", Array.Empty<MailInfo>(), 50, 15, 5));
        c.Press("Yaz");
        var send = c.Find<Button>(b => b.Name == "UlakGonder");
        Assert.True(c.Shows("Posta ücreti: 15 akçe"));
        // With no recipient, the send button starts disabled whatever the cost.
        Assert.True(c.Shows("Alıcı yaz.") && send.Disabled);

        Assert.False(post.CanAttach(5));   // a mount
        Assert.False(post.CanAttach(6));   // a quest item
        Assert.False(post.CanAttach(9));   // an empty slot
        for (int i = 0; i < 4; i++) Assert.True(post.TryAttach(i));
        Assert.False(post.TryAttach(4));   // a fifth
        Assert.False(post.TryAttach(0));   // the same slot again
        // Four attachments at 5 each: 4 × 5 = 20, and with postage 15 the total is 35.
        Assert.True(c.Shows("Eşya: 4 × 5 = 20 akçe"));
        Assert.True(c.Shows("Toplam: 35 akçe"));

        Type(c.Find<LineEdit>(l => l.Name == "UlakAlici"), "Alanhan");
        // The inventory's gold covers 30 but not 35, so a recipient alone does not enable sending.
        Assert.True(c.Shows("Akçen yetmiyor.") && send.Disabled);
        post.Detach(3);
        // Detaching one item drops the total to 15 + 3 × 5 = 30, which the gold covers.
        Assert.True(c.Shows("Toplam: 30 akçe"));
        Assert.False(send.Disabled);
    }

    static void Enter(ClientTree c, int index)
    {
        var list = c.Find<ItemList>();
        // Both characters must be in the list before selecting by index; index 0 is the first one
        // created.
        c.Until(() => list.ItemCount == 2, what: "two characters");
        list.Select(index);
        c.Press("Oyuna gir");
        c.Until(() => c.Tree.CurrentScene is World, 30, "world");
        // PostWindow.Items is only filled once the inventory has loaded, and OpenPost reads it, so
        // this wait must come first.
        c.Until(() => c.Find<PostWindow>().Items is { Loaded: true }, what: "inventory");
    }

    /// <summary>Moves beside the camp's post (GM) and opens it as a right-click does.</summary>
    static PostWindow OpenPost(ClientTree c)
    {
        // A GM teleport places the character at the camp so that the post NPC comes into view.
        Net.I.Send(new GmCommand("ışınla 69 56"), DeliveryMethod.ReliableOrdered);
        Avatar? ulak = null;
        c.Until(() => (ulak = c.All().OfType<Avatar>().FirstOrDefault(a => a.IsPost && a.Kind == EntityKind.Npc)) != null, what: "post NPC");
        // The frames after the NPC shows up let the move settle before the interaction is sent.
        c.Step(20);
        Net.I.Send(new NpcInteract(ulak!.EntityId), DeliveryMethod.ReliableOrdered);
        var post = c.Find<PostWindow>();
        // PostId stays 0 until the server's MailOpen arrives, so visibility alone is not enough.
        c.Until(() => post.WindowVisible && post.PostId != 0, what: "MailOpen");
        return post;
    }

    [Fact]
    public void Letter_ReachesASecondCharacter_ShowsAsUnread_AndItsGoldAndItemsCanBeTaken()
    {
        using var server = new GameServer();
        using var c = new ClientTree("--server " + server.Url);
        c.Press("Oyna");
        c.SignIn(server.Url, "ulak_iki");
        c.Until(() => c.Shows("Henüz karakterin yok"), what: "empty character list");
        var name = c.Field("3–16");
        foreach (var n in new[] { "Yazanhan", "Alanhan" })
        {
            name.Text = n;
            c.Press("Oluştur");
            c.Until(() => c.Shows(n + " oluşturuldu"), what: n);
        }

        // Yazanhan sends 5 akçe, the spare weapon and the kımız to Alanhan.
        Enter(c, 0);
        var post = OpenPost(c);
        var items = post.Items!;
        int weapon = Array.FindIndex(items.Bag, s => s is { } x && items.Template(x.TemplateId)?.Type == ItemType.Weapon);
        // Template ids are matched directly here, while the weapon is found by its template type.
        int kimiz = Array.FindIndex(items.Bag, s => s?.TemplateId == "kimiz");
        string weaponId = items.Bag[weapon]!.Value.TemplateId;
        long gold = items.Gold;
        c.Press("Yaz");
        Type(c.Find<LineEdit>(l => l.Name == "UlakAlici"), "Alanhan");
        c.Find<SpinBox>(s => s.Name == "UlakAkce").Value = 5;
        Assert.True(post.TryAttach(weapon) && post.TryAttach(kimiz));
        // 15 postage plus 2 × 5 for the two attachments plus the 5 akçe sent gives 30.
        Assert.True(c.Shows("Toplam: 30 akçe"));   // postage 15 + 2 × 5, and the 5 akçe sent
        c.Press("Gönder");
        c.Until(() => items.Gold == gold - 30, what: "postage and gold taken");
        Assert.Null(items.Bag[weapon]);
        // The whole kımız stack went into the letter, so none is left in the bag.
        Assert.Equal(0, items.Count("kimiz"));

        post.Close();
        c.Key(Key.Escape, frames: 0);
        c.Press(Texts.GameMenuLogout);
        c.Find<ConfirmationDialog>(d => d.Visible).EmitSignal(AcceptDialog.SignalName.Confirmed);
        // The same account is signed in again with register: false, since it already exists.
        c.SignIn(server.Url, "ulak_iki", register: false);

        // Alanhan sees one unread letter on the HUD, opens it at the post and takes everything.
        Enter(c, 1);
        c.Until(() => c.Find<MailboxButton>().Unread == 1, what: "unread count on the mail button");
        post = OpenPost(c);
        items = post.Items!;
        var letter = Assert.Single(post.Inbox);
        Assert.Equal("Yazanhan", letter.From);
        Assert.Equal(5, letter.Gold);
        // The letter's items come back in the order they were attached.
        Assert.Equal(new[] { weaponId, "kimiz" }, letter.Items.Select(i => i.TemplateId));
        int weaponsBefore = items.Count(weaponId), kimizBefore = items.Count("kimiz");
        gold = items.Gold;
        c.Press("Hepsini al");
        c.Until(() => items.Gold == gold + 5 && items.Count(weaponId) == weaponsBefore + 1, what: "letter taken");
        // The stack sent was 3, which the receiver gains in full.
        Assert.Equal(kimizBefore + 3, items.Count("kimiz"));
        // Taking empties the letter's items but keeps the letter, which is deleted separately
        // below.
        Assert.Empty(post.Inbox[0].Items);
        Assert.Equal(0, c.Find<MailboxButton>().Unread);
        c.Press("Sil");
        c.Until(() => post.Inbox.Count == 0, what: "letter deleted");
    }
}
