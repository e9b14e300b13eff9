using System;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>The nodes and state the ItemsUi partials share; the windows are built in _Ready.</summary>
public partial class ItemsUi : CanvasLayer
{
    /// <summary>Raised by the boy-bank status card when the player has no boy: opens the Boy window.</summary>
    public event Action BoyWindowRequested;

    // ----- kök ve cüzdan şeridi -----
    private Control _root;
    private Label _goldHud, _sanHud;

    // ----- pencereler (WindowManager'a kayıtlı) -----
    private PanelContainer _inventoryWin, _charWin, _shopWin, _smithWin, _lootWin, _bankWin;

    // ----- çanta -----
    private BagFilter _filter = BagFilter.All;
    private LineEdit _search;
    private ScrollContainer _bagScroll;
    private PanelContainer _bagInset;
    private Label _freeSlots;
    private FillStrip _fill;
    private Button _bankTab;
    private Label _invGold, _invSan;
    private Button _sellJunk;
    /// <summary>Whether the bag was full at the last refresh, so "Çanta dolu." is said once.</summary>
    private bool _wasFull;
    /// <summary>Seconds until the next queued sort move is sent.</summary>
    private double _sortNext;

    // ----- karakter -----
    private PlayerStats _playerStats;
    private Label _charTitle, _charSub, _score, _freePoints, _gearSummary;
    private EmblemView _charEmblem;
    private Button _apply, _cancel, _resetStats;
    private PanelContainer _previewHolder;
    private CharacterPreview? _preview;
    private (ItemRarity? main, ItemRarity? off) _previewGear;
    private ArmorLook? _previewArmor;

    // ----- ganimet -----
    private Label _lootGold;
    private VBoxContainer _lootList;

    // ----- dükkân -----
    private Label _shopTitle, _shopBalance, _shopHint, _buybackEmpty;
    private Button _buyTab, _buybackTab;
    private VBoxContainer _shopList, _buybackList;

    // ----- Demirci -----
    private Label _smithTitle, _smithName, _smithChance, _smithStats, _smithCost, _smithNote, _smithResult;
    private SmithSlotControl _smithSlot;
    private VBoxContainer _smithMats;
    private Button _smithButton;
    private ColorRect _smithFlash;
    private Tween? _smithTween;
    /// <summary>An upgrade request is on its way; cleared by the result or a smith error.</summary>
    private bool _smithPending;

    // ----- ambar -----
    private Label _bankTitle, _bankCount, _bankHint;
    /// <summary>The banker whose bank is open; 0 when none.</summary>
    public long BankerId { get; private set; }

    // ----- boy ambarı -----
    private Control _ownInset;
    private Button _ownView, _boyView;
    private VBoxContainer _boyPanel, _boyContent, _boyState, _boyLog;
    private Label _boyName, _boyRank, _boyGold, _boyLocked, _boyHint, _boyStateTitle, _boyStateText;
    private PanelContainer _boyRankBadge;
    private LimitMeter _boyWithdrawMeter, _boyGoldMeter;
    private Button _boyLogToggle, _boyRetry;
    private ScrollContainer _boyLogScroll;
    private BoyBankOpen? _boyOpen;
    /// <summary>A boy-bank open was asked for and not answered yet.</summary>
    private bool _boyRequested;
    /// <summary>The status card's button opens the Boy window instead of retrying.</summary>
    private bool _boyRetryIsBoy;
    private int _boyTab;
}
