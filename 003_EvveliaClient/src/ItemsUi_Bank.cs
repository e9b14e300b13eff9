using System;
using System.Linq;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Eşya penceresindeki kişisel ambar (bir Ambarcı'da açılır) ve çantanın torba yuvaları.
/// Ambarın içeriği sunucudan gelir (<see cref="BankOpen"/>, <see cref="BankUpdate"/>);
/// burası yalnızca istek gönderir.
/// </summary>
public partial class ItemsUi
{
    /// <summary>
    /// Open only while the bank window shows and a banker is known; hiding the window through the
    /// bag tab keeps the banker, so the tab can bring it back.
    /// </summary>
    public bool BankOpenNow => _bankWin is { Visible: true } && BankerId != 0;

    // -------- Kurulum --------

    private void BuildBank()
    {
        _bankWin = Window("Ambar", out var body, out _bankTitle, CloseBank);
        _bankWin.Name = "AmbarPenceresi";
        _bankCount = HudStyle.Bold("", 11, HudStyle.Muted);
        _bankCount.Name = "AmbarDoluluk";
        body.AddChild(_bankCount);

        // 40 yuvalık ızgara (8×5), boy ambarıyla aynı düzen.
        var inset = new PanelContainer { Name = "KendiAmbar" };
        inset.AddThemeStyleboxOverride("panel", HudStyle.Well(5));
        var grid = new GridContainer { Columns = 8 };
        grid.AddThemeConstantOverride("h_separation", HudStyle.Px(6));
        grid.AddThemeConstantOverride("v_separation", HudStyle.Px(6));
        inset.AddChild(grid);
        for (var i = 0; i < _bankSlots.Length; i++)
        {
            var slot = new ItemSlotControl { Ui = this, IsBank = true, Index = i, Name = $"Ambar_{i}" };
            _bankSlots[i] = slot;
            grid.AddChild(slot);
        }
        body.AddChild(inset);

        _bankHint = Ui.Label("Sürükle: çanta ↔ ambar (Shift: adet) · Sağ tık: öbür tarafa", 11, HudStyle.Muted);
        body.AddChild(_bankHint);

        BuildBoyBank(body, inset);
    }

    /// <summary>Torba satırı: çantaya yuva ekleyen iki torba yuvası.</summary>
    private Control BuildPouchRow()
    {
        var row = new HBoxContainer { Name = "Torbalar" };
        row.AddThemeConstantOverride("separation", HudStyle.Px(6));
        var label = Ui.Label("Torbalar", 11, HudStyle.Muted);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.TooltipText = "Takılan her torba çantaya yuva ekler; boşalmadan çıkarılamaz.";
        label.MouseFilter = Control.MouseFilterEnum.Pass;
        row.AddChild(label);
        for (var i = 0; i < _pouchSlots.Length; i++)
        {
            var slot = new ItemSlotControl { Ui = this, IsPouch = true, Index = i, Name = $"Torba_{i}" };
            _pouchSlots[i] = slot;
            row.AddChild(slot);
        }
        return row;
    }

    // -------- Sunucu olayları --------

    public void ShowBank(BankOpen o)
    {
        BankerId = o.BankerId;
        _bankTitle.Text = "Ambar – " + o.BankerName;
        State.SetBank(o.Capacity, o.Slots);
        // Every opening starts on the player's own vault.
        ShowBoyView(false);
        _bankTab.Disabled = false;
        _bankTab.ButtonPressed = true;
        _bankWin.Visible = true;
        _inventoryWin.Visible = true;
        Refresh();
    }

    public void OnBankUpdate(BankUpdate u)
    {
        State.Apply(u.Slots);
        Refresh();
    }

    public void CloseBank()
    {
        // Remembered before clearing so a Refresh runs only when a bank was actually open.
        var was = _bankWin.Visible || BankerId != 0;
        _bankWin.Visible = false;
        BankerId = 0;
        ShowBoyView(false);
        // Back to the bag tab; the bank tab waits for the next banker.
        if (_bankTab.ButtonGroup?.GetButtons().FirstOrDefault(b => b != _bankTab) is { } bagTab)
        {
            bagTab.ButtonPressed = true;
        }
        _bankTab.Disabled = true;
        if (was)
        {
            Refresh();
        }
    }

    private void RefreshBankAndPouches()
    {
        var cap = State.BankCapacity;
        var used = 0;
        for (var i = 0; i < _bankSlots.Length; i++)
        {
            var s = State.Bank[i];
            _bankSlots[i].Set(s, State.Template(s?.TemplateId));
            // Slots past the capacity are not the player's yet.
            _bankSlots[i].Visible = i < cap;
            if (s != null && i < cap)
            {
                used++;
            }
        }
        _bankCount.Text = $"{used}/{cap} yuva dolu";
        for (var i = 0; i < _pouchSlots.Length; i++)
        {
            var p = State.Pouches[i];
            _pouchSlots[i].Set(p, State.Template(p?.TemplateId));
        }
    }

    // -------- Sağ tık ve sürükle-bırak --------

    /// <summary>
    /// Right-click sends a stack to the other side: a vault slot to the bag, a bag stack into the
    /// vault on view (own or boy) while the bank is open, a pouch slot back to the bag, and a bag
    /// pouch into a free pouch slot. False when the click is not about any of these. A slot of -1
    /// lets the server pick the first free one.
    /// </summary>
    private bool OnBankRightClick(ItemSlotControl slot, ItemTemplateInfo t)
    {
        if (slot.Item is not { } item)
        {
            return false;
        }
        if (slot.IsBank)
        {
            if (BankerId != 0)
            {
                Net.I.Send(new BankWithdraw(BankerId, slot.Index, -1, item.Quantity));
            }
            return true;
        }
        if (slot.IsBoyBank)
        {
            if (BankerId != 0)
            {
                Net.I.Send(new BoyBankWithdraw(BankerId, BoySlot(slot.Index), -1, item.Quantity));
            }
            return true;
        }
        if (slot.IsPouch)
        {
            Net.I.Send(new PouchUnequip(slot.Index, -1));
            return true;
        }
        if (!slot.IsBag)
        {
            return false;
        }
        if (BankOpenNow)
        {
            if (!_boyPanel.Visible)
            {
                Net.I.Send(new BankDeposit(BankerId, slot.Index, -1, item.Quantity));
            }
            // The boy view takes deposits only while its content shows, not over a status card.
            else if (_boyOpen != null && _boyContent.Visible)
            {
                Net.I.Send(new BoyBankDeposit(BankerId, slot.Index, _boyTab, -1, item.Quantity));
            }
            return true;
        }
        if (t.Type == ItemType.Pouch)
        {
            Net.I.Send(new PouchEquip(slot.Index, Array.FindIndex(State.Pouches, p => p == null)));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Drops between the bag and the vaults or pouch slots, and moves inside a vault. Shift at the
    /// drop asks how many. True when the drop was one of these (sent or not).
    /// </summary>
    private bool OnBankDrop(string from, ItemSlotControl to, bool split)
    {
        // Tags look like "kind:index" (ItemSlotControl.DragTag).
        var colon = from.IndexOf(':');
        if (colon <= 0 || !int.TryParse(from[(colon + 1)..], out var index))
        {
            return false;
        }
        var kind = from[..colon];
        if (to.IsBank)
        {
            if (BankerId == 0)
            {
                return true;
            }
            if (kind == "bag" && State.Bag[index] is { } bag)
            {
                SendAmount(bag, split, bag.Quantity, q => Net.I.Send(new BankDeposit(BankerId, index, to.Index, q)));
            }
            else if (kind == "bank" && State.Bank[index] is { } stack)
            {
                // A split inside the vault leaves at least one behind; a plain drop moves or swaps.
                if (split && stack.Quantity > 1)
                {
                    SendAmount(stack, true, stack.Quantity - 1, q => Net.I.Send(new BankSplit(BankerId, index, to.Index, q)));
                }
                else
                {
                    Net.I.Send(new BankMove(BankerId, index, to.Index));
                }
            }
            return true;
        }
        if (to.IsBoyBank)
        {
            if (BankerId == 0 || _boyOpen == null)
            {
                return true;
            }
            var target = BoySlot(to.Index);
            if (kind == "bag" && State.Bag[index] is { } bag)
            {
                SendAmount(bag, split, bag.Quantity, q => Net.I.Send(new BoyBankDeposit(BankerId, index, _boyTab, target, q)));
            }
            else if (kind == "boy")
            {
                Net.I.Send(new BoyBankMove(BankerId, BoySlot(index), target));
            }
            return true;
        }
        if (to.IsPouch)
        {
            if (kind == "bag")
            {
                Net.I.Send(new PouchEquip(index, to.Index));
            }
            return true;
        }
        if (!to.IsBag)
        {
            return false;
        }
        switch (kind)
        {
            case "bank":
                if (BankerId != 0 && State.Bank[index] is { } stack)
                {
                    SendAmount(stack, split, stack.Quantity, q => Net.I.Send(new BankWithdraw(BankerId, index, to.Index, q)));
                }
                return true;
            case "boy":
                var source = BoySlot(index);
                if (BankerId != 0 && _boyItems[source] is { } boy)
                {
                    SendAmount(boy, split, boy.Quantity, q => Net.I.Send(new BoyBankWithdraw(BankerId, source, to.Index, q)));
                }
                return true;
            case "pouch":
                // Aim at the target bag slot only when it is empty, as unequipping does.
                Net.I.Send(new PouchUnequip(index, to.Item == null ? to.Index : -1));
                return true;
            default:
                return false;
        }
    }

    /// <summary>Sends the whole stack, or with <paramref name="ask"/> asks how many (1..max) first.</summary>
    private void SendAmount(ItemSlotInfo stack, bool ask, int max, Action<int> send)
    {
        if (!ask || max <= 1)
        {
            send(Math.Max(1, max));
            return;
        }
        string name = State.Template(stack.TemplateId)?.Name ?? stack.TemplateId;
        AskAmount("Kaç tane?", "Taşı", $"{name} ×{stack.Quantity}: kaç tanesi taşınsın?", "AmbarAdet",
            max, Math.Max(1, max / 2), send);
    }
}
