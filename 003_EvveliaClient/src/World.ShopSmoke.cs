/*
 * Runs scripted smoke-test phases that are polled once per frame with an AutoTest. SmokeShop and
 * SmokeDestan each return a walk direction or null, and advance a step counter kept in the _smoke*
 * fields, gated by wait deadlines or step ages measured against _smokeTime. Server messages reach
 * the Destan phase only through the flags set by SmokeDestanObserve. CheckHudOverlap runs
 * asynchronously over several frames and hands off to CheckMinimap. Every result or failure is
 * reported through at.Finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Godot;
using LiteNetLib;
using LiteNetLib.Utils;
using Evvelia.ClientCore;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

public partial class World {
	/// <summary>
	/// Returns a horizontal vector toward the current target for the caller to walk along, or null
	/// to stand still. The phase fails after 45 seconds, or 135 seconds (45 + 90) when at.SeeOther
	/// is set.
	/// </summary>
	private Vector3? SmokeShop(AutoTest at) {
		if (_smokeTime - _smokePhaseStart > 45 + (at.SeeOther ? 90 : 0)) {
			SmokeFinish(at, $"tüccar adımı tamamlanmadı (adım {_smokeShopStep})");
			return null;
		}

		// Nearest plain merchant: smiths, SanAgasi and bankers are excluded. The result is null
		// when no such remote avatar is known.
		Avatar? merchant = _remotes.Values
			.Select(r => r.Avatar).Where(a => a.Kind == EntityKind.Merchant
				&& !a.IsSmith && !a.IsSanAgasi && !a.IsBanker)
			.OrderBy(a => a.Position.DistanceTo(_pos)).FirstOrDefault();
		// Advances one step and sets the deadline relative to the current smoke clock. For
		// example, Next(1.0) at _smokeTime 30 blocks the next step until 31.
		void Next(double wait) { _smokeShopStep++; _smokeWaitUntil = _smokeTime + wait; }

		// Side-dependent fallback point. It is only walked toward while no merchant is visible.
		Vector3 banker = MySide == Side.BozkurtBoylari ? new Vector3(440f, 0f, 454f) : new Vector3(72f, 0f, 58f);
		Vector3 npc = (merchant?.Position ?? banker) - _pos;
		// Zeroing Y makes the 3-unit approach threshold below purely horizontal.
		npc.Y = 0;
		// A pending bank-walk point takes priority until the player is within 1.2 units of it.
		// After that, the 3-unit merchant distance check no longer applies.
		if (_smokeBankWalk is { } bw) {
			Vector3 d = new(bw.X - _pos.X, 0, bw.Z - _pos.Z);
			if (d.Length() > 1.2f) return d;
		}
		// With no merchant, the player keeps heading to the bank point. Otherwise the player
		// closes to within 3 units before any step runs.
		if (merchant == null || (_smokeBankWalk == null && npc.Length() > 3)) return npc;
		// Deadlines set by Next or by the screenshot sub-steps are enforced here, after movement
		// is settled.
		if (_smokeTime < _smokeWaitUntil) return null;

		switch (_smokeShopStep) {
			case 0: // tüccarla etkileşim
				// The interaction is sent only once. The step then simply re-polls each frame
				// until the shop window reports open.
				if (!_smokeInteracted) { InteractMerchant(merchant); _smokeInteracted = true; }
				if (_itemsUi.ShopOpenNow) {
					if (at.ArmorMode) SmokeArmorGold();
					at.ShotOnce("06_tuccar", 0.3);
					// Inside case 0 the step test is true, so the wait is 1.0 s when screenshots
					// are on and 0.2 s otherwise.
					Next(_smokeShopStep == 0 && at.Screenshots ? 1.0 : 0.2);
				}
				break;
			case 1: // satılabilen eşyalar satılır
				// Junk slots with a positive sell price are collected into a list before any Sell
				// call. Selling therefore does not alter the iteration.
				foreach (int slot in Enumerable.Range(0, _items.Bag.Length)
					.Where(i => _items.Bag[i] is { } sS && _items.Template(sS.TemplateId) is { Type: ItemType.Junk, SellPrice: > 0 }).ToList()) {
					at.Log($"Sat: {_items.Template(_items.Bag[slot]!.Value.TemplateId)!.Name}×{_items.Bag[slot]!.Value.Quantity}");
					_itemsUi.Sell(slot);
				}
				// Advances after 1 s even when nothing was sold.
				Next(1.0);
				break;
			case 2: // kımız akçe ile alınır
				// Icon mode buys one of each affordable item other than kimiz. Each price is
				// compared with the gold value read at that moment.
				if (at.IconShots && _itemsUi.Shop is { } sv) {
					foreach (ShopItemInfo o in sv.Items.Where(o => o.TemplateId != "kimiz" && o.Price <= _items.Gold)) {
						_itemsUi.Buy(o.TemplateId, 1);
					}
				}
				if (at.ArmorMode) SmokeArmorBuy(at);
				// A missing shop yields price 0, which falls through to the "could not buy" log.
				long kimPrice = _itemsUi.Shop?.Items.FirstOrDefault(i => i.TemplateId == "kimiz").Price ?? 0;
				// Buys only when affordable. For example, gold 40 and price 25 buys one; gold 20
				// logs a failure and the test still moves on.
				if (kimPrice > 0 && _items.Gold >= kimPrice) {
					at.Log($"Al: Kımız ({kimPrice} akçe)");
					_itemsUi.Buy("kimiz", 1);
				} else {
					at.Log($"Kımız alınamadı: akçe {_items.Gold}, fiyat {kimPrice}");
				}
				Next(1.0);
				break;
			case 3:
				// Case 3 spans several ticks. Each screenshot sub-step sets its own flag and
				// deadline, then breaks without advancing, so later ticks resume at the next
				// unfinished sub-step.
				if (at.IconShots && at.Screenshots && !_smokeIconShot) {
					_smokeIconShot = true;
					_itemsUi.ShowInventory();
					_itemsUi.ToggleCharacter();
					at.ShotOnce("35_canta_ikonlar", 0.8);
					_smokeWaitUntil = _smokeTime + 2;
					break;
				}
				if (at.IconShots && at.Screenshots && !_smokeTooltipShot) {
					_smokeTooltipShot = true;
					// Searches the whole items UI tree for visible bag slots holding weapons.
					List<ItemSlotControl> bagSlots = _itemsUi.FindChildren("*", nameof(PanelContainer), true, false)
						.OfType<ItemSlotControl>()
						.Where(c => c.IsBag && c.IsVisibleInTree() && c.Template is { Type: ItemType.Weapon })
						.ToList();
					// Prefers a weapon whose template id contains "asa" (ordinal match), and falls
					// back to the first weapon slot.
					ItemSlotControl? slot = bagSlots.FirstOrDefault(c => c.Template.Id.Contains("asa", StringComparison.Ordinal))
						?? bagSlots.FirstOrDefault();
					if (slot != null) {
						Vector2 at2 = slot.GetGlobalRect().GetCenter();
						// İşaretçi önce harekete geçirilir; MouseEntered yalnız
						// kayan imleçte üretilir.
						Viewport vp = GetViewport();
						// The motion event is injected at the slot centre so the tooltip opens.
						// Both screenshots are scheduled before the 2.6 s wait ends.
						vp.PushInput(new InputEventMouseMotion { Position = at2, GlobalPosition = at2 }, false);
						at.Log($"İpucu: {slot.Template.Name}");
						at.ShotOnce("36_ipucu_ikon", 1.6);
						at.ShotOnce("82_canta_karsilastirma", 1.9);
						_smokeWaitUntil = _smokeTime + 2.6;
						break;
					}
				}
				// UiShotStep returns the seconds to wait before its next shot. It is repeated
				// until _smokeUiStep reaches 14.
				if (at.IconShots && at.Screenshots && _smokeUiStep < 14) {
					_smokeWaitUntil = _smokeTime + UiShotStep(at);
					break;
				}
				_itemsUi.CloseShop();
				// A missing potion is only logged; the step still advances.
				if (!UseQuickPotion(true)) at.Log("Kullanılacak can iksiri yok");
				Next(1.0);
				break;
			case 4: // sınıfa ve seviyeye uygun ilk silah ya da zırh takılır
				// In armor mode the test stays on step 4 until SmokeArmorEquip reports completion.
				if (at.ArmorMode && !SmokeArmorEquip(at)) break;
				// SmokeFinish compares against this snapshot to report the equipped name only if a
				// stats update arrived after the equip request.
				_smokeStatsBefore = _statsCount;
				// Lowest bag index holding a weapon or armor whose class list is empty or contains
				// the character's class, and whose level requirement is at or below the current
				// level. Returns -1 if none.
				int last = Enumerable.Range(0, _items.Bag.Length).FirstOrDefault(i => _items.Bag[i] is { } sE
					&& _items.Template(sE.TemplateId) is { Type: ItemType.Weapon or ItemType.Armor } t
					&& (t.Classes.Length == 0 || t.Classes.Contains(_enter.Character.Class))
					&& t.LevelReq <= _level, -1);
				if (last >= 0) {
					_smokeEquipped = _items.Template(_items.Bag[last]!.Value.TemplateId)!.Name;
					at.Log($"Tak: {_smokeEquipped}");
					Net.I.Send(new EquipItem(last), DeliveryMethod.ReliableOrdered);
					// Jumps straight to 6 and skips case 5, so the default branch finishes the
					// phase after 1 s.
					_smokeShopStep = 6;
					_smokeWaitUntil = _smokeTime + 1.0;
				} else {
					// Takılacak eşya yok: silah çıkarılıp sonraki adımda yeniden takılır.
					at.Log("Takılacak eşya yok: silah çıkarılıp yeniden takılıyor");
					// Step 5 then re-equips the first weapon found in the bag, exercising the
					// equip path anyway.
					Net.I.Send(new UnequipItem(EquipSlot.Weapon, -1), DeliveryMethod.ReliableOrdered);
					Next(1.0);
				}
				break;
			case 5: // çantadaki silah yeniden takılır
				int weapon = Enumerable.Range(0, _items.Bag.Length).FirstOrDefault(i => _items.Bag[i] is { } sS
					&& _items.Template(sS.TemplateId) is { Type: ItemType.Weapon }, -1);
				if (weapon >= 0) {
					_smokeEquipped = _items.Template(_items.Bag[weapon]!.Value.TemplateId)!.Name;
					Net.I.Send(new EquipItem(weapon), DeliveryMethod.ReliableOrdered);
				}
				// Advances to 6 whether or not a weapon was found.
				Next(1.0);
				break;
			default:
				SmokeFinish(at, null);
				break;
		}
		return null;
	}

	/// <summary>
	/// Failure reasons are checked in order, and the first one found is kept: missing footsteps
	/// (only after walking over 15 m with an animator present), then no looted items, then no chat
	/// echo.
	/// </summary>
	private void SmokeFinish(AutoTest at, string? failure) {
		if (failure == null && _smokeWalked > 15 && Footstep.Triggered == 0
			&& _player.Animator != null)
			failure = "ayak sesi tetiklenmedi (FootDown)";
		// The pass flag additionally requires combat events. Zero combat events can therefore fail
		// the run with no failure text appended.
		bool chat = failure == null && _lootItemsTaken > 0 && _combatEvents > 0 && _chatOwnSayEchoes > 0;
		if (failure == null && _lootItemsTaken == 0) failure = "ganimetten hiç eşya alınamadı";
		if (failure == null && _chatOwnSayEchoes == 0) failure = "sohbet yankısı gelmedi";
		// Error codes are rendered as key x count pairs. For example, {7: 2, 9: 1} becomes
		// "7x2,9x1".
		string codes = string.Join(",", _errorCodes.Select(kv => $"{kv.Key}x{kv.Value}"));
		CharacterSummary chr = _enter.Character;
		// The summary's equipped field shows a name only when stats changed after step 4 and a
		// name was recorded; otherwise it shows "-".
		at.Finish(chat,
			$"chat={_chatOwnSayEchoes} chat_sent={_chatSent} chat_recv={_chatReceived} chat_errors={_chatErrors} " +
			$"party={_social.Party?.Members.Length ?? 0} friends={_social.Friends.Length} " +
			$"items={_lootItemsTaken} gold={_items.Gold} looted_gold={_goldLooted} sold={_itemsSold} potion_used={_smokeUsedItem} " +
			$"equipped={(_statsCount > _smokeStatsBefore && _smokeEquipped.Length > 0 ? _smokeEquipped : "-")} item_errors={_itemErrors} " +
			$"kills={_kills} xp={_xpGained} deaths={_deaths} errors={_skillErrors}{(codes.Length > 0 ? $"({codes})" : "")} " +
			$"combat_events={_combatEvents} hits={_hitsDealt} skills_sent={_skillsUsed} " +
			$"locked_slots={Enumerable.Range(0, Hud.TotalSlots).Count(_hud.SlotLocked)} bar={Enumerable.Range(0, ActionBarLayout.Total).Count(i => !_hud.Bar.Layout[i].IsEmpty)}/{ActionBarLayout.Total} bar_saved={BarSavedMatches()} " +
			(at.ArmorMode ? $"zirh={_smokeArmorLog} " : "") +
			$"karakter={chr.Name} sınıf={Texts.ClassName(chr.Class)} taraf={Texts.SideName(chr.Side)} seviye={_level} " +
			$"can={_hp}/{_maxHp} yürünen={_smokeWalked:0.0}m adım={Footstep.Triggered}/{Footstep.Played}({Footstep.LastKey}) yüzey=[{Footstep.Survey()}] MoveInput={_seq} snapshot={_snapshots} " +
			$"uzak_varlık={_remotes.Count} düzeltme={_corrections} ping={Net.I.Ping}ms süre={_smokeTime:0.0}sn" +
			IconCoverage(at) + (failure == null ? "" : $" | {failure}"));
	}

	/// <summary>Eşya kataloğu ve yetenekler için ikon kapsamı denetimi.</summary>
	private string IconCoverage(AutoTest at) {
		(int itemsCovered, int skillsCovered, int abilities, List<string> missing) =
			Icons.Coverage(_items.Catalog.Keys, _stats?.Skills.Select(s => s.Id) ?? Array.Empty<string>());
		// The coverage counts are only logged. Just the missing count is returned, as a suffix for
		// the summary line.
		at.Log($"İkon denetimi: {itemsCovered} eşya, {skillsCovered} yetenek, {abilities} etki" +
			$"; eksik {missing.Count}" + (missing.Count > 0 ? $": {string.Join(", ", missing)}" : ""));
		return $" icons_missing={missing.Count}";
	}

	/// <summary>Destan Defteri davranışı: kitap açılır, GM komutuyla açılan başarım ve
	/// unvan seçimi denetlenir, savaş olayı başlayıp biter.</summary>
	private Vector3? SmokeDestan(AutoTest at) {
		// Next resets the step clock and re-arms Once. Once returns true only on its first call
		// within a step, so each send happens once per step.
		void Next() { _smokeDestanStep++; _smokeDestanStepAt = _smokeTime; _smokeDestanSent = false; }
		bool Once() { if (_smokeDestanSent) return false; _smokeDestanSent = true; return true; }
		// A whole-phase timeout, separate from the 6-second per-step timeouts below.
		if (_smokeTime - _smokePhaseStart > SmokeDestanSeconds) {
			SmokeDestanFinish(at, $"{SmokeDestanSeconds} sn içinde bitmedi (adım {_smokeDestanStep})"); return null;
		}
		// A negative start time marks the first call. The clock starts there so age begins at 0.
		if (_smokeDestanStepAt < 0) _smokeDestanStepAt = _smokeTime;
		double age = _smokeTime - _smokeDestanStepAt;
		switch (_smokeDestanStep) {
			case 0: // Destan Defteri açılır, liste sunucudan gelmiş olmalı.
				// Opens the book through the same handler as the key binding, using its bound key.
				if (Once()) HandleAchievementKey(Keybinds.Get(GameAction.Achievements));
				if (_achWindow.List is { } fresh && _achWindow.WindowVisible) {
					at.Log($"Destan Defteri: {fresh.Achievements.Length} başarım, {fresh.Points} puan");
					Next();
				} else if (age > 6) SmokeDestanFinish(at, "AchievementList gelmedi");
				break;
			case 1: // GM yolu: ilerleme sıfırlanır, başarım komutla açılır.
				if (Once()) {
					// Progress is reset before the unlock. ReliableOrdered delivery keeps these
					// two commands in order.
					Net.I.Send(new GmCommand($"başarım {_enter.Character.Name} sıfırla"), DeliveryMethod.ReliableOrdered);
					Net.I.Send(new GmCommand($"başarım {_enter.Character.Name} kurt_avcisi"), DeliveryMethod.ReliableOrdered);
				}
				// Requires both the unlock message (flagged by SmokeDestanObserve) and the title
				// appearing in the received list.
				if (_smokeDestanUnlocked && _achWindow.List?.Titles.Contains("Kurt Avcısı") == true) Next();
				else if (age > 6) SmokeDestanFinish(at, "başarım açılmadı (hesap GM mi?)");
				break;
			case 2: // Unvan seçiciden unvan seçilir; sunucudan gelen unvan onaylanınca biter.
				// If the picker is not found on the first call, Once is already spent. The step is
				// not retried and ends at the 6-second timeout.
				if (Once() && _achWindow.FindChild("UnvanSecici", true, false) is OptionButton picker) {
					int index = Enumerable.Range(0, picker.ItemCount).FirstOrDefault(i => picker.GetItemText(i) == "Kurt Avcısı", -1);
					if (index >= 0) picker.Select(index);
					// Select alone does not emit ItemSelected in Godot, so the signal is emitted
					// to run the real selection handler.
					if (index >= 0) picker.EmitSignal(OptionButton.SignalName.ItemSelected, index);
				}
				// Completes once the server-confirmed title reaches the items state.
				if (_items.Title == "Kurt Avcısı") Next();
				else if (age > 6) SmokeDestanFinish(at, "unvan seçilmedi");
				break;
			case 3: // Savaş olayı başlatılır: afiş hedef çerçevesiyle çakışmamalı.
				if (Once()) Net.I.Send(new GmCommand("olay başlat kara_kis_akini"), DeliveryMethod.ReliableOrdered);
				// Waits for the smoke event's banner in the Active phase. The layout is measured
				// only after the step is 1.5 s old.
				if (_eventBanner.Current is { Phase: WorldEventPhase.Active } banner && banner.EventId == SmokeEvent) {
					if (age > 1.5) {
						float banner2 = _eventBanner.Bottom, target = _hud.TargetColumnTop;
						at.Log($"Olay afişi: {banner.Name}, dalga {banner.Wave}/{banner.Waves}, {banner.SecondsLeft:0} sn" +
							$"; afiş alt {banner2:0} px, hedef çerçevesi üst {target:0} px");
						// Fails when the banner bottom extends more than 1 px past the target
						// column top. For example, bottom 120 and top 118 fails; bottom 119 and
						// top 118 passes.
						if (_eventBanner.Showing && target < banner2 - 1f) {
							SmokeDestanFinish(at, $"afiş hedef çerçevesine biniyor ({banner2:0} > {target:0})");
						} else {
							PressAchievementTab("Savas");
							at.UiShot("180_destan_defteri", 0.5);
							Next();
						}
					}
				}
				else if (age > 6) SmokeDestanFinish(at, "olay başlamadı");
				break;
			case 4: // Gizli sekmesi gösterilir, ardından olay bitirilir.
				// Opens the hidden tab after 1 s, once per step.
				if (age > 1 && Once()) { PressAchievementTab("Gizli"); at.UiShot("181_destan_gizli", 0.6); }
				// The end command is sent once after 2.2 s. The ended flag is cleared first so
				// only a notice arriving after this point counts.
				if (!_smokeDestanEndSent && age > 2.2) { _smokeDestanEndSent = true; _smokeDestanEnded = false;
					Net.I.Send(new GmCommand("olay bitir kara_kis_akini"), DeliveryMethod.ReliableOrdered); }
				// Passes only when the end notice has arrived and the banner has cleared.
				if (_smokeDestanEnded && _eventBanner.Current == null) SmokeDestanFinish(at, null);
				else if (age > 6) SmokeDestanFinish(at, "olay bitmedi");
				break;
		}
		return null;
	}

	/// <summary>Sunucudan gelen başarım/olay mesajlarını izler.</summary>
	private void SmokeDestanObserve(IMessage message) {
		// Only these two server messages drive the Destan phase's waits.
		if (message is AchievementUnlocked { Id: "kurt_avcisi" }) _smokeDestanUnlocked = true;
		if (message is WorldEventNotice { Kind: WorldEventNoticeKind.Ended, EventId: SmokeEvent }) _smokeDestanEnded = true;
	}

	/// <summary>Destan Defteri penceresi içindeki bir sekmeye basar (gerçek tıklama yolu).</summary>
	private void PressAchievementTab(string cat) {
		// A tab that cannot be found is silently ignored.
		if (_achWindow.FindChild("Sekme_" + cat, true, false) is Button tab) tab.EmitSignal(BaseButton.SignalName.Pressed);
	}

	private void SmokeDestanFinish(AutoTest at, string? failure) {
		bool ok = failure == null;
		// Closes the book before reporting so it does not stay open afterward.
		if (_achWindow.WindowVisible) _achWindow.Toggle();
		// Counts achievements with a nonzero completion time.
		at.Finish(ok, $"destan={_achWindow.List?.Achievements.Count(a => a.CompletedAt > 0) ?? 0} " +
			$"unvan={_items.Title ?? "-"} olay={(_smokeDestanEnded ? 1 : 0)} " +
			$"karakter={_enter.Character.Name} süre={_smokeTime:0.0}sn" + (ok ? "" : $" | {failure}"));
	}

	/// <summary>HUD kutularının çakışmasını pencere boyutlarında ve ölüm katmanında denetler.</summary>
	private async void CheckHudOverlap(AutoTest at) {
		// Waits 3 s on a timer that also runs while the tree is paused. The object may have left
		// the tree during the await, hence the check that follows.
		await ToSignal(GetTree().CreateTimer(3, true), SceneTreeTimer.SignalName.Timeout);
		if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
		Godot.Window win = GetWindow();
		// Headless runs check only the current size. Otherwise both listed resolutions are checked
		// and the original size is restored afterward.
		Vector2I[] sizes = DisplayServer.GetName() == "headless"
			? new[] { win.Size } : new[] { new Vector2I(1280, 720), new Vector2I(1920, 1080) };
		Vector2I original = win.Size;
		int total = 0;
		if (at.PartyHudMode) InjectDemoParty();
		// Four frames let the HUD lay out the injected party before measuring.
		for (int f = 0; f < 4; f++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		foreach (Vector2I size in sizes) {
			if (win.Size != size) {
				win.Size = size;
				// Six frames let the layout settle after a resize, and the node is revalidated
				// after the await.
				for (int f = 0; f < 6; f++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
			}
			// Overlaps from every size accumulate into total.
			List<string> o = HudOverlaps(out int count);
			total += o.Count;
			if (at.PartyHudMode && at.Screenshots) at.UiShot("905_parti_5", 0.3);
			string tut = _tutorial is { } t && t.IsVisibleInTree() ? "açık" : "kapalı";
			at.Log($"hud_cakisan={o.Count} ({size.X}×{size.Y}, {count} kutu, eğitim kartı {tut}, " +
				$"sohbet {(Chat.IsVisibleInTree() ? "açık" : "kapalı")})" + (o.Count > 0 ? ": " + string.Join("; ", o) : ""));
		}
		// Ölüm katmanı açıkken de denetlenir.
		_hud.ShowDeath(5);
		// Twenty frames allow the death overlay to appear before it is measured.
		for (int f = 0; f < 20; f++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
		List<string> deathOverlap = HudOverlaps(out int deathCount);
		total += deathOverlap.Count;
		at.Log($"hud_cakisan_olum={deathOverlap.Count} ({deathCount} kutu, katman {_hud.DeathAmount:0.00}, " +
			$"\"{_hud.DeathText}\")" + (deathOverlap.Count > 0 ? ": " + string.Join("; ", deathOverlap) : ""));
		_hud.HideDeath();
		// Restores the window size even when overlaps were found.
		if (win.Size != original) win.Size = original;
		// The failure is reported, and the minimap check still runs after it.
		if (total > 0) at.Finish(false, $"M28-09 HUD çakışması: hud_cakisan={total}");
		CheckMinimap(at);
	}

	/// <summary>Harita simgeleri birbirinin üstüne binmez, doku en büyük 1024² ve sınıfları
	/// gri tonda ayrışır.</summary>
	private void CheckMinimap(AutoTest at) {
		// Revalidates, because this method can also be reached after awaits.
		if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
		Minimap map = _hud.Minimap;
		at.Log($"harita_cakisan={map.OverlapCount}, rozet_cakisan={map.BadgeOverlapCount} " +
			$"({map.ClusterStats.Item1} simge, {map.ClusterStats.Item2} küme, {map.HiddenCount} gizli)");
		MapBake.Baked baked = MapBake.Get();
		// Classes with no luma entry are dropped from the comparison.
		Dictionary<byte, float> luma = MapBake.ClassLuma(baked);
		(byte Class, string Name)[] classes = new (byte Class, string Name)[] {
			(1, "orman"), (0, "zemin"), (2, "su"), (4, "yurt"), (3, "yol"),
		}.Where(n => luma.ContainsKey(n.Class)).ToArray();
		// Smallest pairwise gray difference, starting from 1. For example, lumas 0.30, 0.35 and
		// 0.60 give 0.05, which fails the 0.10 bound.
		float minDiff = 1f;
		for (int g = 0; g < classes.Length; g++)
			for (int h = g + 1; h < classes.Length; h++)
				minDiff = Mathf.Min(minDiff, Mathf.Abs(luma[classes[g].Class] - luma[classes[h].Class]));
		at.Log($"harita_doku: bölge {WorldBuilder.MapId} {baked.Side}², " +
			string.Join(", ", classes.Select(n => $"{n.Name} {luma[n.Class]:0.00}")) +
			$"; en küçük gri fark {minDiff:0.00} (≥ 0,10)");
		// Checks run in order (icon overlap, gray separation, texture size), and only the first
		// failure is reported.
		if (map.OverlapCount + map.BadgeOverlapCount > 0) {
			at.Finish(false, $"M29-09 harita simge çakışması: harita_cakisan={map.OverlapCount}, rozet_cakisan={map.BadgeOverlapCount}");
			return;
		}
		// Fewer than two classes leaves minDiff at 1, so this check cannot fail.
		if (classes.Length >= 2 && minDiff < 0.1f) {
			at.Finish(false, $"M29-09 harita sınıfları gri tonda ayrışmıyor: {minDiff:0.00}");
			return;
		}
		// A baked side larger than 1024 fails; exactly 1024 passes.
		if (baked.Side > 1024) at.Finish(false, $"M29-09 harita dokusu {baked.Side}² > 1024²");
	}

	/// <summary>
	/// Builds a five-member demo party: the player as leader at full HP, then members at mixed HP
	/// and online states. The last member is placed in another zone (z + 1) to show the out-of-zone
	/// state.
	/// </summary>
	private void InjectDemoParty() {
		long me = _enter.Character.Id;
		int z = Net.I.Entered?.ZoneId ?? 0;
		var members = new[] {
			DemoMember(me, _enter.Character.Name, _enter.Character.Class, 100, true, true, 0),
			DemoMember(me + 1, "Aybüke", CharacterClass.Kam, 46, true, false, 0),
			DemoMember(me + 2, "Toygar", CharacterClass.Alp, 0, true, false, 0),
			DemoMember(me + 3, "Börte", CharacterClass.Kam, 88, false, false, 0),
			DemoMember(me + 4, "Kürşat", CharacterClass.Alp, 70, false, false, z + 1),
		};
		// Installs the party locally with the player as leader, through the same setter a server
		// party update would use.
		_social.SetParty(new PartyUpdate(1, me, PartyLootMode.FreeForAll, members));
	}

	// Zone 0 means the player's own zone; HP is given in percent of 100.
	private PartyMemberInfo DemoMember(long id, string name, CharacterClass cls, int hpPct, bool online, bool leader, int zone) =>
		new(id, 0, name, cls, _level, hpPct, 100, 100, 100, online, zone == 0, leader, zone == 0 ? Net.I.Entered?.ZoneId ?? 0 : zone);
}
