/*
 * Runs the automated smoke tests hosted by the world scene and checks the HUD layout. SmokeJump
 * and SmokeMail are step machines meant to be called repeatedly: each call measures time since the
 * current step began and either acts, waits, advances or ends the test, returning an optional
 * movement direction. Their local Once/Next helpers make an action fire a single time per step and
 * reset that guard when the step changes. SmokeMailObserve stores incoming server results in
 * fields that SmokeMail polls, and each Finish method turns the collected fields into one summary
 * line for the AutoTest. HudOverlaps, Collect and Usable gather the visible framed panels and
 * report the pairs that cover each other.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using LiteNetLib;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>3D dünya sahnesi: yerel oyuncu, uzak varlıklar, kamera, HUD.</summary>
public partial class World : Node3D, INetHandler
{
    /// <summary>Tur kartının görünürken ulaştığı en düşük saydamlık oranını izler.</summary>
    private void TrackTutorialFade()
    {
        // Only frames where the card is actually shown count, so the stored minimum reflects
        // fading while visible and not the hidden state.
        if (_tutorial is null || !_tutorial.IsVisibleInTree()) return;
        var (a, max) = _tutorial.Opacity;
        // The ratio is skipped when the maximum is at or below 0.02, which avoids dividing by a
        // near-zero value; for example a=0.3, max=0.6 gives 0.5, and the minimum only ever moves
        // down.
        if (max > 0.02f) _tutorialMinRatio = Mathf.Min(_tutorialMinRatio, a / max);
    }

    /// <summary>Görünür HUD ve sohbet kutularının birbiriyle çakışmalarını listeler;
    /// yalnız Tooltip/Ipucu adlı baloncuklar bilerek dışarıda kalır.</summary>
    private List<string> HudOverlaps(out int boxCount)
    {
        // Candidates come from the HUD and chat trees; the tutorial card is added separately
        // below, and the Contains check keeps it from being counted twice.
        var boxes = new List<Control>();
        var vp = GetViewport().GetVisibleRect().Size;
        foreach (Node root in new Node[] { _hud, Chat })
            Collect(root, boxes, vp);
        if (_tutorial is not null && !boxes.Contains(_tutorial) && Usable(_tutorial, vp))
            boxes.Add(_tutorial);
        // The out count lets callers tell an empty overlap list apart from a scan that found no
        // boxes at all.
        boxCount = boxes.Count;
        var overlaps = new List<string>();
        for (int i = 0; i < boxes.Count; i++)
            for (int j = i + 1; j < boxes.Count; j++)
            {
                var a = boxes[i]; var b = boxes[j];
                // A panel nested inside another always lies within it, so ancestor and descendant
                // pairs are skipped rather than reported.
                if (a.IsAncestorOf(b) || b.IsAncestorOf(a)) continue;
                var ra = a.GetGlobalRect().Grow(-1f);               // kenar yapışması değil
                var rb = b.GetGlobalRect().Grow(-1f);
                // Each rectangle shrinks by 1 px per side, so two boxes overlapping by d px keep
                // only d-2 px; an overlap of 2 px or less, such as a shared border, disappears
                // here.
                if (!ra.Intersects(rb)) continue;
                var inter = ra.Intersection(rb);
                // Tiny corner contacts under 4 px² are ignored, for example a 1x3 px sliver left
                // after shrinking.
                if (inter.Area < 4f) continue;
                overlaps.Add($"{a.Name} ∩ {b.Name} ({inter.Area:0} px²)");
            }
        return overlaps;
    }

    private static void Collect(Node n, List<Control> boxes, Vector2 vp)
    {
        // A hidden CanvasItem prunes its whole subtree, because none of its descendants can be
        // drawn.
        if (n is CanvasItem ci && !ci.Visible) return;            // gizli alt ağaç
        if (n is Control c && Usable(c, vp)) boxes.Add(c);
        foreach (var child in n.GetChildren()) Collect(child, boxes, vp);
    }

    /// <summary>Yalnız çerçeve ve zemin çizen, ekranı kaplamayan Control.</summary>
    private static bool Usable(Control c, Vector2 vp)
    {
        // Only Panel and PanelContainer nodes draw a frame or background, so other Control types
        // never count as boxes.
        if (c is not (PanelContainer or Panel) || !c.IsVisibleInTree()) return false;
        if (c.Name.ToString().Contains("Tooltip") || c.Name.ToString().Contains("Ipucu")) return false;
        var r = c.GetGlobalRect();
        // Rectangles smaller than 6 px in either dimension, or larger than half the viewport area,
        // are rejected; on a 1920x1080 viewport, anything over 1,036,800 px² counts as
        // full-screen.
        if (r.Size.X < 6 || r.Size.Y < 6 || r.Area > vp.X * vp.Y * 0.5f) return false;
        // Bir üst kabı ya da kendisi saydamlaştırılmış kutu sayılmaz.
        for (Node? up = c; up is CanvasItem uci; up = up.GetParent())
            if (uci.Modulate.A < 0.1f || (uci.SelfModulate.A < 0.1f && up == c)) return false;
        return true;
    }

    /// <summary>Otomatik sınama — otlakta gezinip zıplar, sunucu ve diğer istemci izler.</summary>
    private Vector3? SmokeJump(AutoTest at)
    {
        bool Once() { if (_smokeJumpSent) return false; _smokeJumpSent = true; return true; }
        void Next(int step) { _smokeJumpSent = false; _smokeJumpStep = step; _smokeJumpStepAt = _smokeTime; }
        // A negative correction count marks the first call. It snapshots the correction counter
        // for the final comparison and picks a run direction: the angle goes through Cos/Sin, so
        // for 0.785 the vector is about (0.707, 0, 0.707), and the other side gets a different
        // direction.
        if (_smokeJumpCorrections < 0)
        {
            _smokeJumpCorrections = _corrections; _smokeJumpStepAt = _smokeTime;
            float dir = MySide == Side.BozkurtBoylari ? 3.927f : 0.785f;
            _smokeJumpRunDir = new Vector3(Mathf.Cos(dir), 0, Mathf.Sin(dir));
        }
        // The overall limit is measured from the phase start, not the step start, so one slow step
        // uses up the time of every step after it.
        if (_smokeTime - _smokePhaseStart > SmokeJumpSeconds)
        {
            SmokeJumpFinish(at, $"{SmokeJumpSeconds} sn içinde bitmedi (adım {_smokeJumpStep})");
            return null;
        }

        double t = _smokeTime - _smokeJumpStepAt;
        foreach (var r in _remotes.Values)
            _smokeJumpRemotePeak = Mathf.Max(_smokeJumpRemotePeak, r.Avatar.JumpHeightNow);
        // Görülen tüm zıplama klipleri.
        if (_player.Jumping && _player.AnimClip.StartsWith("Jump", StringComparison.Ordinal))
            _smokeJumpClips.Add(_player.AnimClip == "Jump" ? "Jump_Loop" : _player.AnimClip);
        else if (_player.AnimClip == "Jump_Land") _smokeJumpClips.Add("Jump_Land");
        switch (_smokeJumpStep)
        {
            // 0: dururken zıpla.
            case 0:
                if (t < 1.0) break;
                // The press at 1.15 s is repeated each call until an "airborne" block is counted,
                // and the press right after landing is expected to be refused for cooldown.
                // SmokeJumpFinish requires both block reasons and only 2 or 3 sent jumps, so these
                // extra presses must not reach the sender.
                if (Once()) PressJump();
                _smokeJumpPeak = Mathf.Max(_smokeJumpPeak, _player.JumpHeightNow);
                // Havadayken ikinci basış sunucuda engellenmeli.
                if (t > 1.15 && _jumpBlockReasons.GetValueOrDefault("airborne") == 0) PressJump();
                if (!_player.Jumping && t > 1.2)
                {
                    PressJump();
                    at.Log($"Dururken zıplandı: tepe {_smokeJumpPeak:0.00} m, klipler {string.Join(",", _smokeJumpClips)}");
                    Next(1);
                }
                else if (t > 4) SmokeJumpFinish(at, "zıplama başlamadı ya da bitmedi");
                break;

            // 1: düz koş ve koşarken zıpla.
            case 1:
                // Running for 1.2 s before jumping gives the character time to reach full
                // running speed, so the measured air speed reflects a running jump.
                if (t < 1.2) return _smokeJumpRunDir;
                if (Once())
                {
                    // The takeoff position and time are captured once, so the horizontal air speed
                    // below covers only the airborne part.
                    _smokeJumpTakeoff = _pos;
                    _smokeJumpAirFrom = _smokeTime;
                    PressJump();
                    if (at.Screenshots) { _camera.Yaw = _yaw + 1.9f; _camera.Distance = 5.5f; _camera.Pitch = 0.1f; }
                }
                if (at.Screenshots && !_smokeJumpShot && _player.JumpHeightNow > 0.72f)
                { _smokeJumpShot = true; _tutorial?.QueueFree(); _tutorial = null; at.ShotOnce("47_ziplama", 0); }
                if (_player.Jumping) return _smokeJumpRunDir;
                if (_smokeJumpRunAir == 0)
                {
                    float td = (float)(_smokeTime - _smokeJumpAirFrom);
                    // The elapsed time is clamped to 0.01 s to avoid dividing by zero. For
                    // example, 3.0 m in 0.6 s gives 5.0 m/s, which clears the 4.8 m/s limit in
                    // SmokeJumpFinish.
                    _smokeJumpRunAir = FlatDistance.FlatDistanceTo(_smokeJumpTakeoff, _pos) / Math.Max(0.01f, td);
                    at.Log($"Koşarken zıplandı: havada {FlatDistance.FlatDistanceTo(_smokeJumpTakeoff, _pos):0.00} m / {td:0.00} sn = {_smokeJumpRunAir:0.0} m/sn");
                }
                if (t < 2.4) return _smokeJumpRunDir;
                // Equipment slot 10 decides whether the mounted steps run; when it is empty the
                // test jumps straight to the waiting step, and the log treats that slot as the
                // mount slot.
                Next(_items.Equipment[10] is null ? 9 : 2);
                if (_smokeJumpStep == 9) at.Log("Binek yuvası boş: at sırtında zıplama atlandı");
                break;

            // 2: ata bin
            case 2:
                if (_player.Mounted && t > 0.5) Next(3);
                else if (t > 1.2 && Once() && !_mountChanneling)
                    ToggleMount();
                else if (t > 8) SmokeJumpFinish(at, "ata binilemedi");
                break;

            // 3: at sırtında zıpla
            case 3:
                if (t < 1.0) break;
                if (Once()) PressJump();
                _smokeJumpMountedPeak = Mathf.Max(_smokeJumpMountedPeak, _player.JumpHeightNow);
                // The horse clip is sampled only while airborne, so the Gallop check in
                // SmokeJumpFinish sees what the horse played during the jump.
                if (_player.Jumping && _player.HorseClip.Length > 0) _smokeJumpHorseClip = _player.HorseClip;
                if (!_player.Jumping && t > 1.8)
                {
                    _smokeJumpMountedDone = true;
                    at.Log($"At sırtında zıplandı: tepe {_smokeJumpMountedPeak:0.00} m, at klibi {_smokeJumpHorseClip}, binici {_player.AnimClip}");
                    Next(4);
                }
                else if (t > 5) SmokeJumpFinish(at, "at sırtında zıplanamadı");
                break;

            // 4: attan in
            case 4:
                // Once dismounted, the test jumps to the waiting step; any step number without a
                // case also falls through to the default branch.
                if (!_player.Mounted) Next(9);
                else if (Once()) ToggleMount();
                else if (t > 6) SmokeJumpFinish(at, "inilemedi");
                break;
            default: // bekleme: başkasının zıplaması görünsün
                // Because && binds tighter than ||, the test finishes after 1.2 s when no other
                // player is within 40 units, when a remote jump has been counted and no remote is
                // jumping now, or after 12 s.
                bool far = _remotes.Values.Any(r => r.Avatar.Kind == EntityKind.Player && FlatDistance.FlatDistanceTo(r.Avatar.Position, _pos) < 40);
                if (t > 1.2 && (!far || _jumpRemote > 0 && !_remotes.Values.Any(r => r.Avatar.Jumping) || t > 12))
                    SmokeJumpFinish(at);
                break;
        }
        return null;
    }

    /// <summary>Zıplama tuşuna oyuncunun tuşuyla aynı yoldan basar.</summary>
    private void PressJump()
        => HandleJumpKey(Keybinds.Get(GameAction.Jump));

    private void SmokeJumpFinish(AutoTest at, string? failure = null)
    {
        // The expected standing peak comes from the shared jump formula; the mounted peak must be
        // 0.8 times it within 0.05 m, so a formula value of 1.0 m would accept 0.75-0.85 m.
        float tepe = Formulas.JumpHeight(0.325f, false);
        // Checks run in a fixed order and each runs only while no failure is set, so the first
        // failing rule is the one reported and a failure passed in by the caller skips all of
        // them.
        int beklenen = _smokeJumpMountedDone ? 3 : 2;
        if (failure is null && _jumpsSent != beklenen) failure = $"gönderilen zıplama {_jumpsSent} (beklenen {beklenen}; engeller boşa gönderildi mi?)";
        if (failure is null && _jumpConfirms != _jumpsSent) failure = $"EntityJump onayı {_jumpConfirms}/{_jumpsSent} (sunucu M17-01 mi?)";
        if (failure is null && _landings != _jumpsSent) failure = $"iniş {_landings}/{_jumpsSent}";
        if (failure is null && (_jumpBlockReasons.GetValueOrDefault("airborne") == 0 || _jumpBlockReasons.GetValueOrDefault("cooldown") == 0))
            failure = "havada / beklemede zıplama engellenmedi";
        if (failure is null && Mathf.Abs(_smokeJumpPeak - tepe) > 0.05f) failure = $"tepe {_smokeJumpPeak:0.00} m (beklenen {tepe:0.00})";
        if (failure is null && _smokeJumpMountedDone && Mathf.Abs(_smokeJumpMountedPeak - tepe * 0.8f) > 0.05f)
            failure = $"at sırtında tepe {_smokeJumpMountedPeak:0.00} m (beklenen {tepe * 0.8f:0.00})";
        // Clips play only on a model's animator: without the model art (no animator) they are not
        // checked, as the footstep check (World.ShopSmoke.cs) is not.
        bool clips = _player.Animator != null;
        if (failure is null && clips && _smokeJumpMountedDone && _smokeJumpHorseClip != "Gallop")
            failure = $"at havada {_smokeJumpHorseClip} oynadı";
        foreach (var clip in new[] { "Jump_Start", "Jump_Loop", "Jump_Land" })
            if (failure is null && clips && !_smokeJumpClips.Contains(clip)) failure = $"{clip} oynamadı ({string.Join(",", _smokeJumpClips)})";
        if (failure is null && _smokeJumpRunAir < 4.8f)
            failure = $"havada yatay hız düştü ({_smokeJumpRunAir:0.0} m/sn)";
        // Any server position correction since the first call fails the test, because the snapshot
        // was taken before the first jump.
        if (failure is null && _corrections != _smokeJumpCorrections) failure = $"zıplarken konum düzeltmesi ({_corrections - _smokeJumpCorrections})";
        at.Finish(failure is null,
            $"jump={(failure is null ? 1 : 0)} tepe={_smokeJumpPeak:0.00}m" + (_smokeJumpMountedDone ? $" at_tepe={_smokeJumpMountedPeak:0.00}m at_klip={_smokeJumpHorseClip}" : "") +
            $" havada_hız={_smokeJumpRunAir:0.0}m/sn başkası_tepe={_smokeJumpRemotePeak:0.00}m klipler={string.Join(",", _smokeJumpClips.Order())} {JumpStatus()} " +
            $"karakter={_enter.Character.Name} düzeltme={_corrections} süre={_smokeTime:0.0}sn" +
            (failure is null ? "" : " | " + failure));
    }

    /// <summary>Kamerayı hedefe çevirir. target: odak noktası; dist: uzaklık; pitch: eğim; side: yaw payı.</summary>
    private void SmokeLookAt(Vector3 target, float dist, float pitch, float side = 0.7f)
    {
        var toT = target - _pos;
        // Atan2 of the negated offset gives the yaw that faces the target, and side adds a fixed
        // offset; a target 5 units along -Z gives Atan2(0, 5)=0, so the yaw equals side.
        _camera.Yaw = Mathf.Atan2(-toT.X, -toT.Z) + side;
        _camera.Distance = dist;
        _camera.Pitch = pitch;
    }

    /// <summary>Ekran görüntüleri için örnek gelen kutusu mektupları.</summary>
    private MailInfo[] SmokeDemoMails()
    {
        const long baslangic = 900;
        // Attachments use the first three catalog keys; if the catalog has fewer, Att falls back
        // to an empty item id instead of indexing past the array.
        var items = _items.Catalog.Keys.Take(3).ToArray();
        ItemSlotInfo Att(int i, int q) => new(ItemContainer.Bag, i, Guid.NewGuid(),
            items.Length > i ? items[i] : "", q, 0);
        // Ids start at 901 to stay clear of real mail ids in the window; the entries combine gold,
        // attachments and the two boolean flags differently so the demo inbox shows varied rows.
        return new[]
        {
            new MailInfo(baslangic + 1, "Kayrak", "Demir cevheri geldi",
                "Dost, dediğim cevherleri yola koydum. Han ateşinin yanında bekle, kervan yarın çıkar.\n\nSağ ol.",
                120, new[] { Att(0, 12), Att(1, 3) }, false, false, 2246400f, 3600f),
            new MailInfo(baslangic + 2, "Sarıca", "Tanışma",
                "Orman Kamı Hanı'nda buluşalım mı? Ateşin yanında konuşuruz.",
                0, Array.Empty<ItemSlotInfo>(), false, false,
                2505600f, 7200f),
            new MailInfo(baslangic + 3, "Ulak Çapar", "İade: Çiğdem'e giden mektup",
                "Alıcı mektubu almadı; sana geri döndü.",
                0, new[] { Att(2, 1) }, false, true, -1f, 172800f),
            new MailInfo(baslangic + 4, "Mergen Aytaç", "Borç",
                "Geçen seferki borcu gönderiyorum, hakkını helal et.",
                250, Array.Empty<ItemSlotInfo>(), true, false, 207360.02f, 2332800f),
            new MailInfo(baslangic + 5, "Boy Bilgesi", "Toplantı",
                "Cuma akşamı boy toplantısı. Gelen gelsin.",
                0, Array.Empty<ItemSlotInfo>(), true, false, 1555200f, 1036800f),
        };
    }

    /// <summary>Ulakçıya gider, kendine mektup yollar ve reddini bekler; sonra han ateşini
    /// keşfedip ateşler arası yolculukla oraya gider.</summary>
    private Vector3? SmokeMail(AutoTest at)
    {
        void Next() { _smokeMailStep++; _smokeMailStepAt = _smokeTime; _smokeMailSent = false; }
        bool Once() { if (_smokeMailSent) return false; _smokeMailSent = true; return true; }
        // As in SmokeJump, the time limit counts from the phase start across all steps.
        if (_smokeTime - _smokePhaseStart > SmokeMailSeconds)
        {
            SmokeMailFinish(at, $"{SmokeMailSeconds} sn içinde bitmedi (adım {_smokeMailStep})");
            return null;
        }
        // A negative step time means the first call, and it starts the step clock there.
        if (_smokeMailStepAt < 0) _smokeMailStepAt = _smokeTime;
        double t = _smokeTime - _smokeMailStepAt;
        var side = _enter.Character.Side;
        // The post-NPC meeting point and the later fire-window point depend on the character's
        // side.
        float tx = side == Side.BozkurtBoylari ? 443.5f : 68.5f;
        float tz = side == Side.BozkurtBoylari ? 451.5f : 55.5f;
        float hx = side == Side.BozkurtBoylari ? 442f : 74f;
        float hz = side == Side.BozkurtBoylari ? 448f : 64f;
        switch (_smokeMailStep)
        {
            case 0:
                if (Once()) Gm($"/gm ışınla {tx:0} {tz:0} 1");
                // The post NPC must be within 5 units after the teleport; while it is missing the
                // step keeps waiting and fails after 8 s.
                var ulak = _remotes.Values.Select(r => r.Avatar)
                    .FirstOrDefault(a => a.IsPost && FlatDistance.FlatDistanceTo(a.Position, _pos) < 5f);
                if (ulak is not null)
                {
                    if (at.Screenshots && _smokeMailSub == 0)
                    {
                        _smokeMailSub = 1; _camera.Yaw = side == Side.BozkurtBoylari ? -0.235f : 2.906f; _camera.Distance = 5.5f; _camera.Pitch = 0.16f;
                        at.UiShot("170_ulak_npc", 1.2);
                        _smokeMailHold = _smokeTime + 2.4;
                    }
                    // In screenshot mode the hold delays the interaction by 2.4 s so the NPC shot
                    // is taken before the window opens.
                    if (_smokeTime >= _smokeMailHold) { InteractMerchant(ulak); Next(); }
                }
                else if (t > 8) SmokeMailFinish(at, "Ulak görünmedi (hesap GM mi?)");
                break;
            case 1:
                // A non-zero PostId shows the server answered the interaction, not just that the
                // window became visible.
                if (_postWindow.WindowVisible && _postWindow.PostId != 0)
                {
                    if (at.Screenshots && _smokeMailSub < 3)
                    {
                        if (_smokeMailSub == 1)
                        {
                            _smokeMailSub = 2; _smokeMailHold = _smokeTime;
                            // Screenshot mode replaces the unread count, inbox and contacts with
                            // demo data; the branch below restores the real contacts and unread
                            // count before the real send.
                            _hud.MailButton.SetUnread(3);
                            _postWindow.ShowDemo(SmokeDemoMails(), false);
                            at.UiShot("171_ulak_gelen", 0.6);
                        }
                        else if (_smokeTime - _smokeMailHold > 1.6)
                        {
                            _smokeMailSub = 3;
                            _postWindow.Contacts = () => new (string Name, string Category, bool Online)[]
                                { ("Kayrak", "Arkadaş", true), ("Sarıca", "Arkadaş", false),
                                  ("Mergen Aytaç", "Parti", true), ("Boy Bilgesi", "Boy", true) };
                            _postWindow.DemoCompose("Ka", "Cevher parası", "Dediğim akçeyi gönderiyorum; kervanı bekle.", 200, new[] { 0, 1 });
                            at.UiShot("172_ulak_yaz", 0.6);
                            _smokeMailHold = _smokeTime;
                        }
                    }
                    else if (!at.Screenshots || _smokeTime - _smokeMailHold >= 1.6)
                    {
                        _postWindow.Contacts = MailContacts;
                        _hud.MailButton.SetUnread(_postWindow.Unread);
                        // The mail is addressed to the character's own name with no gold and no
                        // attachments, so step 2 can wait for the server's "self" rejection.
                        Net.I.Send(new MailSend(_postWindow.PostId, _enter.Character.Name, "Duman", "kendime", 0, Array.Empty<int>()),
                            DeliveryMethod.ReliableOrdered);
                        Next();
                    }
                }
                else if (t > 6) SmokeMailFinish(at, "MailOpen gelmedi");
                break;
            case 2:   // kendine mektup: sunucu self'i reddediyor
                // The code comes from SmokeMailObserve, which stores every MailError code, so any
                // other code keeps this step waiting until its 5 s limit.
                if (_smokeMailError == "self" && t > 1.5) { _postWindow.Close(); Next(); }
                else if (t > 5) SmokeMailFinish(at, $"self reddi gelmedi ({_smokeMailError})");
                break;
            case 3:   // yol ateşi keşfi
                // Screenshot mode first walks through every entry of _smokeCand: teleport to its
                // second point, wait 2.5 s, aim the camera from the fire toward that point, shoot,
                // wait 2 s and move on; sub 6 ends the tour.
                if (at.Screenshots && _smokeMailSub < 6)
                {
                    if (_smokeMailSub == 3)
                    {
                        _smokeMailSub = 4;
                        Gm($"/gm ışınla {_smokeCand[0].Item2.X:0} {_smokeCand[0].Item2.Z:0} 1");
                        _smokeMailHold = _smokeTime;
                    }
                    else if (_smokeMailSub == 4 && _smokeTime - _smokeMailHold > 2.5)
                    {
                        _smokeMailSub = 5;
                        var (ateş, git) = _smokeCand[_smokeCandIdx];
                        _smokeCamFocus = ateş;
                        _camera.Yaw = Mathf.Atan2(git.X - ateş.X, git.Z - ateş.Z) + 0.9f;
                        _camera.Distance = 6.5f;
                        _camera.Pitch = 0.3f;
                        at.UiShot("173_yol_atesi_sonuk", 0.8);
                        _smokeMailHold = _smokeTime;
                    }
                    else if (_smokeMailSub == 5 && _smokeTime - _smokeMailHold > 2)
                    {
                        if (++_smokeCandIdx < _smokeCand.Length)
                        {
                            _smokeMailSub = 4;
                            Gm($"/gm ışınla {_smokeCand[_smokeCandIdx].Item2.X:0} {_smokeCand[_smokeCandIdx].Item2.Z:0} 1");
                            _smokeMailHold = _smokeTime;
                        }
                        else { _smokeMailSub = 6; _smokeCamFocus = null; }
                        if (_smokeCandIdx < _smokeCand.Length) _smokeCamFocus = null;
                    }
                }
                else
                {
                    // In screenshot mode this teleport only happens after the tour, because Next
                    // reset the Once guard and nothing in the tour consumed it.
                    if (Once())
                        Gm("/gm ışınla 231 233 1");
                    // The step clock started when the step did, so the 14 s limit includes any
                    // time spent on the screenshot tour.
                    if (_fireWindow.List is { } kf && kf.Fires.Any(f => f.Id == "kayrak_hani_atesi" && f.Discovered))
                    {
                        if (at.Screenshots && _smokeMailSub == 6)
                        {
                            _smokeMailSub = 7;
                            SmokeLookAt(new Vector3(229, 0, 233), 7, 0.28f, 0.6f);
                            at.UiShot("174_yol_atesi_yanik", 1.4);
                            _smokeMailHold = _smokeTime;
                        }
                        if (!at.Screenshots || _smokeTime - _smokeMailHold >= 2.4) Next();
                    }
                    else if (t > 14) SmokeMailFinish(at, "han ateşi keşfedilmedi");
                }
                break;
            case 4:
                if (Once())
                {
                    // The gold grant makes sure the travel cost can be paid, and the teleport puts
                    // the player at a different fire so travel to the han fire is possible.
                    Gm($"/gm akce {_enter.Character.Name} 300");
                    Gm($"/gm ışınla {hx:0} {hz:0} 1");
                }
                // It waits until the fire list names a nearby fire other than the destination and
                // prices the destination above zero, which proves the destination shows as a paid
                // travel target.
                if (_fireWindow.List is {} f && f.NearFireId is {} h && h != "kayrak_hani_atesi"
                    && f.Fires.Any(x => x.Id == "kayrak_hani_atesi" && x.Cost > 0))
                {
                    if (!_fireWindow.WindowVisible) _fireWindow.Toggle();
                    _camera.Distance = 9;
                    at.UiShot("175_yol_atesleri_penceresi", 0.8);
                    _smokeMailHold = _smokeTime;
                    // Sub 8 is set only for screenshots and lets step 5 take its channel shot a
                    // single time.
                    if (at.Screenshots) _smokeMailSub = 8;
                    Next();
                }
                else if (t > 8) SmokeMailFinish(at, $"yurt ateşinin yanında değil ({_fireWindow.List?.NearFireId})");
                break;
            case 5:   // yolculuk: akçe düşer, kanal akar, han ateşine varılır
                if (t < (at.Screenshots ? 2 : 1)) break;
                if (Once())
                {
                    _smokeGoldBefore = _items.Gold;
                    // "-" is a sentinel meaning no stop has arrived yet; SmokeMailObserve
                    // overwrites it with the reason when this player's fire channel stops.
                    _smokeFireStop = "-";
                    Net.I.Send(new FireTravel("kayrak_hani_atesi"), DeliveryMethod.ReliableOrdered);
                }
                if (at.Screenshots && _smokeMailSub == 8 && _smokeFireStop == "-" && t > 3.6)
                {
                    _smokeMailSub = 9;
                    _fireWindow.Close();
                    SmokeLookAt(_pos, 6, 0.3f, 0.4f);
                    at.UiShot("176_yol_kanal", 0.1);
                }
                // Success needs the stored reason to be empty, the player within 3 units of the
                // destination fire, and less gold than before travel.
                if (_smokeFireStop == "" && FlatDistance.FlatDistanceTo(_pos, new Vector3(229, 0, 233)) < 3 && _items.Gold < _smokeGoldBefore)
                {
                    if (at.Screenshots && _smokeMailSub != 10)
                    {
                        _smokeMailSub = 10;
                        _fireWindow.Close();
                        SmokeLookAt(new Vector3(229, 0, 233), 7, 0.3f, 0.6f);
                        at.UiShot("177_yol_varis", 0.5);
                        _smokeMailHold = _smokeTime;
                    }
                    else if (_smokeTime - _smokeMailHold >= 1.5 || !at.Screenshots)
                    { _fireWindow.Close(); SmokeMailFinish(at); }
                }
                else if (_smokeFireStop is not ("-" or "")) SmokeMailFinish(at, $"yolculuk kesildi: {_smokeFireStop}");
                else if (t > SmokeChatSeconds) SmokeMailFinish(at, "yolculuk bitmedi");
                break;
        }
        return null;
    }

    /// <summary>Duman sınamasının beklediği mektup reddini ve kendi ateş kanalının durma nedenini kaydeder.</summary>
    private void SmokeMailObserve(IMessage message) { switch (message) {
        // Every mail error code is kept, and the last one received overwrites any earlier one.
        case MailError me: _smokeMailError = me.Code; break;
        // Channel stops of other entities are ignored, so only this player's travel result reaches
        // SmokeMail.
        case FireChannelStop fs when fs.EntityId == _enter.EntityId: _smokeFireStop = fs.Reason; break;
    } }

    private void SmokeMailFinish(AutoTest at, string? failure = null)
    {
        // Both the post and the fire fields report the same pass flag, since one failure ends the
        // whole test.
        bool tamam = failure is null;
        at.Finish(tamam,
            $"ulak={(tamam ? 1 : 0)} ates={(tamam ? 1 : 0)} ret={_smokeMailError} akçe={_smokeGoldBefore}→{_items.Gold} " +
            $"konum=({_pos.X:0},{_pos.Z:0}) ateş={BeaconCount}/{LitBeaconCount} pk={_hud.MailButton.Unread} karakter={_enter.Character.Name} süre={_smokeTime:0.0}sn" +
            (tamam ? "" : " | " + failure));
    }
}
