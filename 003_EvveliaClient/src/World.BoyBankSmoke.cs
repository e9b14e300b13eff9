/*
 * Runs two scripted end-to-end client tests and a camera framing check. SmokeBoyBank and SmokeLfg
 * are each meant to be called repeatedly with an AutoTest. Each call reads the elapsed _smokeTime,
 * handles only the current step of the shared _sbStep counter, sends each request once, and polls
 * state fed by the UI and the network for the expected change. Each ends through its Finish helper
 * on success, error or timeout. Both tests keep their progress in the same _sb* fields (step, step
 * start, sent flag, hold time, sub counter). CheckEntryCamera places and measures the camera at
 * entry and respawn points, logs placement timings and fails the test on bad framing;
 * CheckShotCamera measures the current view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Godot;
using Evvelia.ClientCore;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client
{
    public partial class World : Node3D, INetHandler
    {
        /// <summary>
        /// Always returns null. Step order is 0, then 11 and 10 if the character has no boy yet,
        /// then 1 through 9. A step that calls SmokeBoyFinish stops advancing, because _sbStep is
        /// left unchanged.
        /// </summary>
        Vector3? SmokeBoyBank(AutoTest at)
        {
            // Restarts the step clock so `into` counts from zero again, and clears the send guard
            // and the sub counter for the new step.
            void Next() { _sbStep++; _sbStepAt = _smokeTime; _sbSent = false; _sbSub = 0; }
            // Returns true only on the first call within a step, so a request is sent once rather
            // than on every tick.
            bool Once()
            {
                if (_sbSent)
                    return false;
                _sbSent = true;
                return true;
            }
            // An overall 150 s budget from the start of the phase, checked before any per-step
            // timeout.
            if (_smokeTime - _smokePhaseStart > 150.0) { SmokeBoyFinish(at, $"150 sn içinde bitmedi (adım {_sbStep})"); return null; }
            // A negative _sbStepAt marks a fresh run; the first call anchors the step clock here.
            if (_sbStepAt < 0.0) _sbStepAt = _smokeTime;
            double into = _smokeTime - _sbStepAt;
            string me = _enter.Character.Name;
            // True for every side other than BozkurtBoylari; it picks which banker search point
            // step 1 uses.
            bool ak = _enter.Character.Side != Side.BozkurtBoylari;
            switch (_sbStep)
            {
                case 0:
                    // The reply fills _boyWin.Boy later, so the check below keeps polling on later
                    // ticks until a boy appears or 3 s pass.
                    if (Once()) Net.I.Send(new BoyInfoRequest());
                    var info = _boyWin.Boy;
                    if (info != null && info.BoyId > 0) { at.Log($"Boy: {info.Name} ({info.Members.Length} üye)"); Next(); }
                    // Üye değiliz: boy kur.
                    else if (into > 3.0)
                    {
                        // Takes up to nine letters of the name. For example, "Ali_42" gives "Ali";
                        // a name with fewer than three letters falls back to "Duman".
                        var tag = new string([.. me.Where(char.IsLetter).Take(9)]);
                        if (tag.Length < 3) tag = "Duman";
                        // _sbTemplate briefly holds the boy name here; step 11 clears it before
                        // step 3 reuses it for an item template id.
                        _sbTemplate = "Ambar " + tag;
                        Gm($"/gm akce {me} 500");
                        // Jumps straight to step 11 without Next, so the 1.5 s wait there is
                        // measured from this point and gives the GM grant time to apply first.
                        _sbStepAt = _smokeTime; _sbStep = 11;
                    }
                    break;
                case 11:
                    if (into < 1.5) break;
                    Net.I.Send(new BoyCreate(_sbTemplate, 3));
                    at.Log("Boy kuruluyor: " + _sbTemplate);
                    // Cleared so the field no longer carries the boy name into the item steps.
                    _sbTemplate = "";
                    _sbStepAt = _smokeTime; _sbStep = 10;
                    break;
                case 10:
                    // Setting the step to 0 and then calling Next lands on step 1 with a reset
                    // clock and send guard.
                    if (_boyWin.Boy is { BoyId: > 0 }) { _sbStep = 0; Next(); }
                    else if (into > 8.0) SmokeBoyFinish(at, "boy kurulamadı");
                    break;
                case 1: // Ambarcının çevresine ışınlan.
                    if (Once()) Gm($"/gm akce {me} 300");
                    Vector2 hint = ak ? new Vector2(70f, 54f) : new Vector2(442f, 458f);
                    // Only a banker within 4.5 flat units counts. Interaction waits until at least
                    // 1 s into the step.
                    var banker = _remotes.Values.Select(r => r.Avatar).Where(a => a.IsBanker && FlatDistance.FlatDistanceTo(a.Position, _pos) < 4.5f).FirstOrDefault();
                    if (banker != null && into > 1.0)
                    {
                        InteractMerchant(banker);
                        Next();
                    }
                    else if (banker == null && _smokeTime >= _sbHold && _sbSub < 12)
                    {
                        // Spreads attempts 30° apart on a circle of radius 3 around the hint. For
                        // example, sub 0 gives hint+(3,0) and sub 3 (π/2) gives hint+(0,3).
                        float ang = _sbSub * MathF.PI / 6f;
                        var to = hint + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 3f;
                        // Invariant culture keeps '.' as the decimal separator, and "0.#" gives at
                        // most one decimal place.
                        Gm($"/gm ışınla {to.X.ToString("0.#", CultureInfo.InvariantCulture)} {to.Y.ToString("0.#", CultureInfo.InvariantCulture)} 1");
                        _sbSub++;
                        _sbHold = _smokeTime + 1.5;
                    }
                    else if (into > 22.0)
                    {
                        // Diagnostic only: the distance to the nearest banker of any range, or
                        // nothing if none is known.
                        var near = _remotes.Values.Select(r => r.Avatar).Where(a => a.IsBanker).OrderBy(a => FlatDistance.FlatDistanceTo(a.Position, _pos)).FirstOrDefault();
                        SmokeBoyFinish(at, $"Ambarcı görünmedi (hesap GM mi?) konum=({_pos.X:0},{_pos.Z:0}) en yakın=" + (near != null ? FlatDistance.FlatDistanceTo(near.Position, _pos).ToString("0.0") : ""));
                    }
                    break;
                case 2: // Boy ambarını iste.
                    // Waits for the bank window that InteractMerchant should open; fails after 5
                    // s.
                    if (!_itemsUi.BankOpenNow) { if (into > 5.0) SmokeBoyFinish(at, "Ambar açılmadı"); break; }
                    if (Once()) _itemsUi.SmokeRequestBoy();
                    // Success needs an empty BoyStateShown. Any state text means the server showed
                    // a refusal, which fails the test at once. The gold values recorded here are
                    // the baselines for steps 5 and 6.
                    if (_itemsUi.BoyViewOpen && _itemsUi.BoyOpen is { } bo && _itemsUi.BoyStateShown == "")
                    {
                        _sbBoyGoldBefore = bo.Gold;
                        _sbGoldBefore = _items.Gold;
                        _camera.Distance = 9f;
                        Next();
                    }
                    else if (_itemsUi.BoyStateShown != "" || into > 5.0) SmokeBoyFinish(at, $"boy ambarı açılmadı ({_sbError}{_itemsUi.BoyStateShown})");
                    break;
                case 3: // Çantadaki ilk uygun yığından iki tane koy.
                    // Waits longer when screenshots are taken so the view settles before the
                    // deposit.
                    if (into < (at.Screenshots ? 1.5 : 0.3)) break;
                    if (Once())
                    {
                        for (int slot = 0; slot < _items.Bag.Length; slot++)
                        {
                            var st = _items.Bag[slot];
                            // The negated property pattern also skips empty (null) slots.
                            if (st is not { Quantity: >= 2 }) continue;
                            var t = _items.Template(st.Value.TemplateId);
                            // An unknown template gives a null type, which fails the `or` pattern.
                            if (t?.Type is ItemType.Consumable or ItemType.Material)
                            {
                                _sbBagSlot = slot;
                                _sbTemplate = st.Value.TemplateId;
                                break;
                            }
                        }
                        if (_sbBagSlot < 0) { SmokeBoyFinish(at, "çantada koyacak yığın yok"); break; }
                        // The baseline for this step and the next: the deposit must raise the
                        // count by exactly 2, and the withdrawal must bring it back.
                        _sbItemsBefore = BoyItemCount();
                        // The final 2 matches the +2 expected below.
                        Net.I.Send(new BoyBankDeposit(_itemsUi.BankerId, _sbBagSlot, 0, -1, 2));
                    }
                    // Any _sbError received during the step fails it immediately instead of
                    // waiting for the timeout.
                    if (BoyItemCount() == _sbItemsBefore + 2) Next();
                    else if (_sbError != "" || into > 5.0) SmokeBoyFinish(at, $"koyma olmadı ({_sbError}, {_sbTemplate} {BoyItemCount()})");
                    break;
                case 4: // Alma.
                    // The _sbSub guard takes the screenshot only once per step; Next resets it to
                    // 0.
                    if (at.Screenshots && _sbSub == 0)
                    {
                        _sbSub = 1;
                        at.UiShot("190_boy_ambari", 0.6);
                        _sbHold = _smokeTime + 1.6;
                    }
                    if (_smokeTime < _sbHold) break;
                    // If BoySlotOf finds no slot for the template, nothing is sent and the step
                    // times out after 5 s.
                    if (Once())
                        if (_itemsUi.BoySlotOf(_sbTemplate) is { } bs)
                            Net.I.Send(new BoyBankWithdraw(_itemsUi.BankerId, bs, -1, 2));
                    if (BoyItemCount() == _sbItemsBefore) Next();
                    else if (_sbError != "" || into > 5.0) SmokeBoyFinish(at, $"alma olmadı ({_sbError})");
                    break;
                case 5: // Akçe: penceresi elden geçer (ön kare için); koyma 50, çekme 20.
                    if (at.Screenshots && _sbSub == 0)
                    {
                        _sbSub = 1;
                        _itemsUi.SmokeBoyGoldDialog(false, true);
                        at.UiShot("191_boy_akce_penceresi", 0.5);
                        _sbHold = _smokeTime + 1.4;
                    }
                    if (_smokeTime < _sbHold) break;
                    if (Once())
                    {
                        _itemsUi.SmokeBoyGoldDialog(false, false);
                        Net.I.Send(new BoyBankGold(_itemsUi.BankerId, 50L));
                    }
                    // Compares against the baseline from step 2. For example, 100 before gives 150
                    // here, then 130 after step 6 (before + 30). A null BoyOpen never compares
                    // equal.
                    if (_itemsUi.BoyOpen?.Gold == _sbBoyGoldBefore + 50L) Next();
                    else if (_sbError != "" || into > 5.0) SmokeBoyFinish(at, $"akçe koyma olmadı ({_sbError})");
                    break;
                case 6:
                    // A negative amount is the withdrawal.
                    if (Once()) Net.I.Send(new BoyBankGold(_itemsUi.BankerId, -20L));
                    if (_itemsUi.BoyOpen?.Gold == _sbBoyGoldBefore + 30L) Next();
                    else if (_sbError != "" || into > 5.0) SmokeBoyFinish(at, $"akçe çekme olmadı ({_sbError})");
                    break;
                case 7: // Defter.
                    if (Once())
                    {
                        _itemsUi.SmokeBoyLog(true);
                        _sbLogBefore = 0;
                    }
                    // Waits for at least four log rows and 0.8 s, then records the row count for
                    // the summary.
                    if (_itemsUi.BoyLogRows >= 4 && into > 0.8)
                    {
                        _sbLogBefore = _itemsUi.BoyLogRows;
                        at.UiShot("192_boy_defter", 0.3);
                        Next();
                    }
                    else if (into > 5.0) SmokeBoyFinish(at, $"defter gelmedi ({_itemsUi.BoyLogRows} satır)");
                    break;
                case 8: // Ambar kapalı durum kartı.
                    if (into < (at.Screenshots ? 1.2 : 0.2)) break;
                    if (Once())
                    {
                        _itemsUi.SmokeBoyLog(false);
                        // Forces the "bank_unavailable" state card to check that it renders.
                        _itemsUi.SmokeBoyState("bank_unavailable");
                        at.UiShot("193_boy_ambari_kapali", 0.4);
                    }
                    // A second wait, so the card stays up long enough for the screenshot before it
                    // is read.
                    if (into < (at.Screenshots ? 2.6 : 0.6)) break;
                    {
                        // Reads the card, then clears it with null so it does not linger. Empty
                        // text means the card never appeared.
                        var st = _itemsUi.BoyStateShown;
                        _itemsUi.SmokeBoyState(null);
                        if (st == "") { SmokeBoyFinish(at, "durum kartı görünmedi"); break; }
                        // Genel eylem simgeleri.
                        if (at.Screenshots)
                        {
                            // Screenshot runs only: close the bank and show tab 1 of the skill
                            // book.
                            _itemsUi.CloseBank();
                            _skillBook.Open();
                            _skillBook.SelectTab(1);
                            at.UiShot("194_genel_eylem_ikonlari", 0.6);
                        }
                        Next();
                    }
                    break;
                case 9:
                    // Waits 1.6 s only when screenshots are taken, then closes the skill book and
                    // reports success.
                    if (at.Screenshots && into < 1.6) break;
                    _skillBook.Close();
                    SmokeBoyFinish(at, null);
                    break;
            }
            return null;
        }

        /// <summary>
        /// A null failure means success. The summary reads the currently open boy view; null parts
        /// print empty through `?.`.
        /// </summary>
        void SmokeBoyFinish(AutoTest at, string failure)
        {
            bool ok = failure == null;
            var bo = _itemsUi.BoyOpen;
            at.Finish(ok, $"boybank={(ok ? 1 : 0)} boy={bo?.BoyName ?? "-"} rütbe={bo?.Rank} eşya={_sbTemplate}×2 koy/al akçe={_sbBoyGoldBefore}→{bo?.Gold} " +
                $"defter={_sbLogBefore} kalan={bo?.WithdrawsLeft}/{bo?.GoldLeft} karakter={_enter.Character.Name} süre={_smokeTime:0.0}sn{(ok ? "" : " | " + failure)}");
        }

        // İlan panosu uçtan uca.
        void SmokeLfgSeen(LfgList l) { _sbLfgLists++; }

        /// <summary>
        /// The listing-board test always returns null, with a 90 s budget. Steps 0 to 5 check the
        /// board, posting, the filters, a rejected post and removal; step 6 closes the board and
        /// reports success.
        /// </summary>
        Vector3? SmokeLfg(AutoTest at)
        {
            // Besides resetting the step, this snapshots the list counter into _sbItemsBefore
            // (reused from the bank test). Later steps treat a higher _sbLfgLists as a fresh list
            // reply. It also clears _sbLfgError.
            void Next() { _sbStep++; _sbStepAt = _smokeTime; _sbItemsBefore = _sbLfgLists; _sbLfgError = ""; _sbSent = false; }
            bool Once()
            {
                if (_sbSent)
                    return false;
                _sbSent = true;
                return true;
            }
            if (_smokeTime - _smokePhaseStart > 90.0) { SmokeLfgFinish(at, $"90 sn içinde bitmedi (adım {_sbStep})"); return null; }
            if (_sbStepAt < 0.0) _sbStepAt = _smokeTime;
            double into = _smokeTime - _sbStepAt;
            // Sets the level range of the posted listing. For example, level 10 gives 9 to 15,
            // level 1 gives 1 to 6, and level 22 gives 21 to 25.
            int myLevel = _itemsUi.Level;
            var me = _enter.Character.Id;
            switch (_sbStep)
            {
                case 0: // Pano açılır; ekran görüntüsünde örnek ilanlar gösterilir.
                    if (Once())
                    {
                        _camera.Distance = 9f;
                        _kurultay.Toggle();
                    }
                    // Needs both a list and at least one SmokeLfgSeen call since the run began.
                    if (_kurultay.List != null && _sbLfgLists > 0)
                    {
                        if (at.Screenshots)
                        {
                            // Demo data replaces the displayed list only for the screenshot;
                            // _sbHold delays the next step.
                            _kurultay.SetList(SmokeDemoLfg());
                            at.UiShot("195_kurultay_ilanlar", 0.6);
                            _sbHold = _smokeTime + 1.6;
                        }
                        Next();
                    }
                    else if (into > 5.0) SmokeLfgFinish(at, "ilan listesi gelmedi");
                    break;
                case 1:
                    if (_smokeTime < _sbHold) break;
                    if (Once())
                        _kurultay.SmokePost(LfgActivity.Zindan, Math.Max(1, myLevel - 1), Math.Min(25, myLevel + 5), "Duman: Erlik'in Zindanı için şifacı aranıyor");
                    // The board must report my own listing as Mine, with Zindan activity and my
                    // character id; it is kept in mine for the demo list.
                    if (_kurultay.List?.Mine is { Activity: LfgActivity.Zindan, CharacterId: var mc } mine && mc == me)
                    {
                        if (at.Screenshots)
                        {
                            _kurultay.SetList(SmokeDemoLfg(mine));
                            at.UiShot("196_kurultay_kendi_ilanim", 0.6);
                            _sbHold = _smokeTime + 1.6;
                        }
                        Next();
                    }
                    else if (_sbLfgError != "" || into > 5.0) SmokeLfgFinish(at, "ilan verilemedi (" + _sbLfgError + ")");
                    break;
                case 2: // Süzgeç: yalnız Zindan ilanları; kendi ilanım görünür.
                    if (_smokeTime < _sbHold) break;
                    if (Once()) _kurultay.SmokeFilter(LfgActivity.Zindan, true);
                    // Judges only a list that arrived after this step began.
                    if (_sbLfgLists > _sbItemsBefore && _kurultay.List is { } l0)
                    {
                        if (l0.Listings.Any(x => x.CharacterId == me)) Next();
                        else SmokeLfgFinish(at, $"süzgeçte kendi ilanım yok ({l0.Listings.Length} ilan)");
                    }
                    else if (into > 5.0) SmokeLfgFinish(at, "süzgeç cevabı gelmedi");
                    break;
                case 3:
                    if (Once()) _kurultay.SmokeFilter(LfgActivity.Patron, false);
                    if (_sbLfgLists > _sbItemsBefore && _kurultay.List is { } l1)
                    {
                        // Kendi ilanımdan başka Zindan ilanı görünmemeli.
                        if (l1.Listings.All(x => x.CharacterId == me || x.Activity != LfgActivity.Zindan) && l1.Mine is not null) Next();
                        else SmokeLfgFinish(at, "Patron süzgecinde Zindan ilanı göründü");
                    }
                    else if (into > 5.0) SmokeLfgFinish(at, "süzgeç cevabı gelmedi");
                    break;
                case 4: // Etkinliksiz ilan reddedilmeli.
                    // Sent directly, bypassing the board UI, with no activity. Only the
                    // "invalid_activity" error passes; any other error or a timeout fails.
                    if (Once()) { _sbLfgError = ""; Net.I.Send(new LfgPost(LfgActivity.None, 1, 2, "")); }
                    if (_sbLfgError == "invalid_activity") Next();
                    else if (_sbLfgError != "" || into > 5.0) SmokeLfgFinish(at, "ret beklenen invalid_activity, gelen '" + _sbLfgError + "'");
                    break;
                case 5: // İlanı kapat ve süzgeci boşalt.
                    if (Once())
                    {
                        // Clears the filter and removes the listing. Success needs a new list in
                        // which Mine is null.
                        _kurultay.SmokeFilter(LfgActivity.None, false);
                        _kurultay.SmokeRemove();
                    }
                    if (_sbLfgLists > _sbItemsBefore && _kurultay.List?.Mine == null) Next();
                    else if (into > 5.0) SmokeLfgFinish(at, "ilan kaldırılamadı");
                    break;
                case 6:
                    _kurultay.Close();
                    SmokeLfgFinish(at, null);
                    break;
            }
            return null;
        }

        /// <summary>
        /// Six fixed sample listings. When mine is given, it is put first and also passed as the
        /// Mine entry.
        /// </summary>
        LfgList SmokeDemoLfg(LfgListing? mine = null)
        {
            var demo = new LfgListing[]
            {
                new(9001, "Aybüke", CharacterClass.Kam, 14, LfgActivity.KizilAna, 12, 18, "Kızıl Ana'ya iki vurucu, hemen çıkıyoruz", 3, 1520f),
                new(9002, "Toygar", CharacterClass.Alp, 16, LfgActivity.Zindan, 14, 20, "Ön safım, şifacı arıyorum", 1, 610f),
                new(9003, "Kayrak", CharacterClass.Kam, 11, LfgActivity.Gorev, 9, 13, "Tepegöz Mağarası görevleri", 2, 1745f),
                new(9004, "Çiğdem", CharacterClass.Kam, 20, LfgActivity.Savas, 18, 25, "Sınır savaşı akşam; boy dışından da gelin", 5, 230f),
                new(9005, "Sarıca", CharacterClass.Kam, 15, LfgActivity.Other, 12, 25, "", 1, 1290f),
                new(9006, "Bilgin", CharacterClass.Alp, 22, LfgActivity.Patron, 20, 25, "Ulu Karakuş", 4, 900f),
            };
            return new LfgList(mine is { } m ? [m, .. demo] : demo, mine);
        }

        /// <summary>
        /// Summary line: list count, last rejection code, displayed row count and elapsed time; the
        /// failure text is added only on failure.
        /// </summary>
        void SmokeLfgFinish(AutoTest at, string failure)
        {
            bool ok = failure == null;
            at.Finish(ok, $"lfg={(ok ? 1 : 0)} liste={_sbLfgLists} ret={_sbLfgError} satır={_kurultay.RowCount} karakter={_enter.Character.Name} süre={_smokeTime:0.0}sn{(ok ? "" : " | " + failure)}");
        }

        // Giriş ve diriliş noktalarında kamera görüşünü ölç.
        List<EntryPoint> CameraEntryPoints()
        {
            // Side yaws are π/4 for Bozkurt and 5π/4 otherwise, facing 180° apart.
            float routeYaw = _enter.Character.Side == Side.BozkurtBoylari ? MathF.PI * 0.25f : MathF.PI * 1.25f;
            // The first point is always the current position and yaw.
            var points = new List<EntryPoint> { new("giriş", _pos, routeYaw, _yaw) };
            var malzeme = WorldBuilder.Layout.Respawn;
            // Respawn is read as a two-element [x, z]; the height comes from the terrain. The
            // point is added twice, once with each side's yaw.
            if (malzeme != null && malzeme.Count == 2)
            {
                var d = new Vector3(malzeme[0], WorldBuilder.HeightAt(malzeme[0], malzeme[1]), malzeme[1]);
                float malYaw = WorldBuilder.Layout.RespawnRotation;
                points.Add(new EntryPoint($"diriliş {malzeme[0]:0},{malzeme[1]:0} (Ak)", d, MathF.PI * 1.25f, malYaw));
                points.Add(new EntryPoint($"diriliş {malzeme[0]:0},{malzeme[1]:0} (Bozkurt)", d, MathF.PI * 0.25f, malYaw));
            }
            else if (Net.I.MapId == 1)
            {
                // Diriliş noktası bilinmiyor; iki yurdun başlangıçları sınanır.
                foreach (var (name, start, side) in new[]
                {
                    ("Ak yurdu", WorldBuilder.AkStart, MathF.PI * 1.25f),
                    ("Bozkurt yurdu", WorldBuilder.BozkurtStart, MathF.PI * 0.25f),
                })
                    points.Add(new EntryPoint(name, new Vector3(start.X, WorldBuilder.HeightAt(start.X, start.Z), start.Z), side, 0f));
            }
            return points;
        }

        /// <summary>
        /// async void, so callers cannot await it or see its exceptions. processAlways lets the
        /// timer run even while the tree is paused.
        /// </summary>
        async void CheckEntryCamera(AutoTest at)
        {
            var points = CameraEntryPoints();
            // Sahne oturana dek iki saniye bekle.
            await ToSignal(GetTree().CreateTimer(2.0, processAlways: true), SceneTreeTimer.SignalName.Timeout);
            // The node may be freed or removed during the wait, and there is nothing to measure
            // without an occluder set.
            if (!IsInstanceValid(this) || !IsInsideTree() || _camera.Occluders is not { } occ)
                return;
            if (occ.Count == 0)
            {
                at.Log("Kamera giriş denetimi: örtü dizini boş, ölçülmedi");
                return;
            }
            var screen = GetViewport().GetVisibleRect().Size;
            // Max(1) avoids dividing by a zero height.
            float aspect = screen.X / Mathf.Max(1f, screen.Y);
            var failures = new List<string>();
            foreach (var e in points)
            {
                // Two variants per point: "oyun" lets EntryYaw choose a yaw starting from the
                // travel yaw, with pitch 0.45 and bias 7.5; "03a" keeps a fixed yaw facing
                // opposite the point rotation, with pitch 0.08 and bias 3.6.
                foreach (var (label, travel, pitch, headBias, yawFree) in new[]
                {
                    ("oyun", e.Yaw, 0.45f, 7.5f, true),
                    ("03a", e.Rotation + MathF.PI, 0.08f, 3.6f, false),
                })
                {
                    // The camera focus is 1.6 units above the feet; Measure still receives the
                    // feet position.
                    var feet = e.Feet + new Vector3(0, 1.6f, 0);
                    float routeYaw = yawFree ? OrbitCamera.EntryYaw(occ, feet, travel, pitch, headBias) : travel;
                    var place = OrbitCamera.PlaceFramed(occ, feet, routeYaw, pitch, headBias, _camera.Fov, aspect);
                    var origin = OrbitCamera.CameraAt(feet, place.Dir, place.Reach);
                    var xform = new Transform3D(Basis.Identity, origin).LookingAt(feet, Vector3.Up);
                    var v = occ.Measure(xform, _camera.Fov, aspect, e.Feet, place.Reach, headBias);
                    // The turn is logged in signed degrees only when EntryYaw moved the yaw by
                    // more than 0.01 rad.
                    string turn = Mathf.Abs(Mathf.AngleDifference(travel, routeYaw)) > 0.01f
                        ? $", yön {Mathf.RadToDeg(Mathf.AngleDifference(travel, routeYaw)):+0;-0}°" : "";
                    at.Log($"Kamera giriş ({e.Name}, {label}): {v}{turn}");
                    if (!v.Ok)
                        failures.Add($"{e.Name}/{label}: {v}");
                }
            }
            // Timing only: 200 Place calls stepping 0.0314 rad and 50 Place+FrameReach calls
            // stepping 0.1256 rad, each sweeping about a full turn, averaged in ms per call.
            var watch = Stopwatch.StartNew();
            var focus = _camera.FocusOf(_pos);
            for (int i = 0; i < 200; i++)
                OrbitCamera.Place(occ, focus, _camera.Yaw + i * 0.0314f, 0.45f, 7.5f);
            double place200 = watch.Elapsed.TotalMilliseconds / 200.0;
            watch.Restart();
            for (int i = 0; i < 50; i++)
            {
                var p = OrbitCamera.Place(occ, focus, _camera.Yaw + i * 0.1256f, 0.45f, 7.5f);
                OrbitCamera.FrameReach(occ, focus, p.Dir, p.Reach, _camera.Fov, aspect);
            }
            double frame50 = watch.Elapsed.TotalMilliseconds / 50.0;
            // Divides the framing cost by a tenth of the fps, at least 1. For example, at 60 fps
            // frame50 is divided by 6.
            double perFrame = frame50 / Mathf.Max(1.0, Engine.GetFramesPerSecond() * 0.1f);
            at.Log($"Kamera yerleşimi: kare başına {place200:0.000} ms; kare örtüsü hesabı {frame50:0.000} ms, kare başına ≈ {perFrame:0.000} ms " +
                $"({occ.Count} pervane, üçgeni okunamayan ağ {occ.MissingMeshes})");
            // Only failures end the test; a clean check just logs and leaves the test running.
            if (failures.Count > 0)
                at.Finish(false, $"M27-05 ilk kare kamerası: {string.Join("; ", failures)}");
        }

        /// <summary>
        /// Logs every measurement but fails only when occluders are loaded and the view is not Ok.
        /// </summary>
        void CheckShotCamera(AutoTest at, string shot)
        {
            var v = _camera.MeasureNow(_pos);
            at.Log($"Kamera karesi {shot}: {v}");
            if (_camera.Occluders is { Count: > 0 } && !v.Ok)
                at.Finish(false, $"M27-05 {shot} karesi: {v}");
        }

        /// <summary>
        /// These three side-dependent values give sides other than BozkurtBoylari the first option.
        /// </summary>
        string KamTemplate => MySide != Side.BozkurtBoylari ? "ak_kam_isil_ana" : "boz_kam_tolun_hatun";
        Vector3 KamHint => MySide != Side.BozkurtBoylari ? new Vector3(71f, 0f, 73f) : new Vector3(441f, 0f, 439f);
        Vector3[] HerbHints => MySide != Side.BozkurtBoylari ? [new(130f, 0f, 38f), new(38f, 0f, 130f)] : [new(382f, 0f, 474f), new(474f, 0f, 382f)];
    }
}
