using System;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>Dükkânın "Geri al" sekmesi: bu tüccara son bir saatte satılanlar, satış fiyatına.</summary>
public partial class ItemsUi
{
    /// <summary>The last buyback list the server sent; it may belong to another merchant.</summary>
    public BuybackList? Buyback { get; private set; }

    /// <summary>The entries for the merchant now open; empty for another merchant's list.</summary>
    private BuybackItemInfo[] BuybackItems =>
        Buyback is { } b && b.MerchantId == ShopMerchantId ? b.Items : Array.Empty<BuybackItemInfo>();

    public void SetBuyback(BuybackList list)
    {
        Buyback = list;
        foreach (var child in _buybackList.GetChildren())
        {
            child.QueueFree();
        }
        var items = BuybackItems;
        foreach (var e in items)
        {
            var t = State.Template(e.TemplateId);
            var entry = e.EntryId;
            var merchant = list.MerchantId;
            // Minutes are rounded up, so the last seconds still read "1 dk".
            var sub = (e.Quantity > 1 ? $"×{e.Quantity} · " : "") + (e.Upgrade > 0 ? $"+{e.Upgrade} · " : "")
                + $"{Math.Max(1, (int)Math.Ceiling(e.ExpiresInSeconds / 60f))} dk içinde geri alınabilir";
            _buybackList.AddChild(new ShopRow(this, e.TemplateId, t, e.Price, ShopCurrency.Akce, sub,
                () => Net.I.Send(new ShopBuyback(merchant, entry))) { Name = "GeriAl_" + e.TemplateId });
        }
        _buybackTab.Text = items.Length > 0 ? $"Geri al ({items.Length})" : "Geri al";
        _buybackEmpty.Visible = _buybackList.Visible && items.Length == 0;
    }

    /// <summary>Switches the shop between its stock and the buyback list.</summary>
    private void ShowShopTab(bool buyback)
    {
        _shopList.Visible = !buyback;
        _buybackList.Visible = buyback;
        _buybackEmpty.Visible = buyback && BuybackItems.Length == 0;
    }

    public void ShowShopBuyback()
    {
        _buybackTab.ButtonPressed = true;
        ShowShopTab(true);
    }
}
