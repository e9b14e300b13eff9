using System;
using System.Linq;
using Godot;
using LiteNetLib;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>Game root: local move input + prediction/reconciliation, remote interpolation, HUD, camera.</summary>
public partial class World : Node3D, INetHandler
{
    // ==== FIRE OF TRAVEL ====
    // Wayposts, a particle effect while channeling, an arrival flash. All built in code.
    public int BeaconCount => _beacons.Count;
    public int LitBeaconCount => _beacons.Values.Count(b => b.Lit);
    private static double FxNow => Time.GetTicksMsec() / 1000.0;

    // ==== MESSAGES ====
    public void OnMessage(IMessage message)
    {
        switch (message)
        {
            case EntitySpawn s:
                foreach (EntityInfo info in s.Entities)
                {
                    // The local player arrives in spawn lists too but is driven by prediction, not
                    // by a remote avatar.
                    if (info.EntityId == _enter.EntityId) continue;

                    // A repeated spawn for a known id replaces the old avatar, so there is never a
                    // second node for one entity.
                    if (_remotes.Remove(info.EntityId, out RemoteEntity old)) old.Avatar.QueueFree();
                    RemoteEntity remote = new (info, Avatar.Create(info, false));
                    AddChild(remote.Avatar);
                    _remotes[info.EntityId] = remote;
                    if (info.Kind == EntityKind.Loot) remote.Avatar.SetLootRarity((ItemRarity)info.Rarity);

                    // If target entered interest area - paint the mark. 
                    if (info.EntityId == _targetId)
                    {
                        remote.Avatar.SetTargeted(true, hostile: IsHostile(remote.Avatar));
                    }
                    OnQuestGiverSpawned(remote.Avatar);
                }
                RefreshPartyNameplates();
                break;

            case EntityLeave l:
                foreach (long id in l.EntityIds)
                {
                    if (_remotes.Remove(id, out RemoteEntity gone))
                    {
                        // Dead monsters fade out. Everything else is freed at once.
                        if (gone.Avatar.Dead && gone.Avatar.Kind == EntityKind.Monster) gone.Avatar.DissolveAndFree();
                        else gone.Avatar.QueueFree();
                    }

                    _auras.Remove(id);
                    EndTelegraph(id, 0);
                    OnEntityLeftItems(id);

                    // left the interest area (or died) - Nothing left to lock on to.
                    if (id == _targetId) SelectTarget(0);
                }

                break;

            case Snapshot snap:
                OnSnapshot(snap);
                break;

            case MoveSpeed ms:
                // Negative multipliers are floored to zero so the player can never be pushed
                // backwards.
                _speedMultiplier = Mathf.Max(0, ms.Multiplier);
                break;

            case PositionCorrection pc:
                _pos = Clamp(ToGodot(pc.Position));
                _yaw = pc.Rotation;
                _pendingCorrection = Vector3.Zero;
                // A hard correction makes every earlier prediction obsolete. History and any
                // pending easing are wiped so Reconcile cannot re-apply an old difference on top
                // of the snapped position.
                _sentHistory.Clear();
                // Matching the last sent position to the snapped one stops SendMoveInput from
                // treating the correction as player movement.
                _lastSentPos = _pos;
                if (!_dead) _hud.Flash("Konum sunucu tarafından düzeltildi.", 2.0);
                _corrections++;
                SmokeLog($"Konum düzeltmesi: {_pos.X:0.0},{_pos.Z:0.0} (ölü: {_dead})");
                break;

            case ErrorMessage err:
                _hud.Flash(Texts.ErrorCode(err.Code), 4.0);
                break;

            default:
                // So this class does not grow to be the whole game.
                // Path is first
                if (OnPathMessage(message) || OnMailMessage(message) || OnAchievementMessage(message)
                    || OnKurultayMessage(message) || OnQuestStepMessage(message) || OnTradeMessage(message) || OnJumpMessage(message) || OnMountMessage(message) || OnCraftMessage(message) || OnZoneMessage(message) || OnBoyWarMessage(message) || OnQuestMessage(message) || OnSocialMessage(message)) break;
                // Items before combat
                if (OnItemMessage(message)) break;
                OnCombatMessage(message);
                break;
        }
    }

    // ==== INTERPOLATION FRAME ====
    private void OnSnapshot(Snapshot snap)
    {
        _snapshots++;
        // Adaptive clock offset estimate: track the MINIMUM observed (local_time - server_time)
        // which corresponds to the lowest one-way delay — this tends to be stable small.
        double serverTime = snap.Tick / (double)_tickRate;
        double observed = Now - serverTime;
        // keep a small exponential moving minimum to avoid huge swings from packet jitter
        _clockOffset = observed < _clockOffset ? observed : _clockOffset + (observed - _clockOffset) * 0.02;

        foreach (EntityState state in snap.Entities)
        {
            if (state.EntityId == _enter.EntityId)
            {
                Reconcile(snap.AckSeq, ToGodot(state.Position));
            }
            else if (_remotes.TryGetValue(state.EntityId, out RemoteEntity remote))
            {
                remote.AddSample(serverTime, ToGodot(state.Position), state.Rotation, state.State, 1d / _tickRate);
            }
        }
    }

    private void Reconcile(uint ackSeq, Vector3 serverPos)
    {
        Vector3 predictedAt;
        if (_sentHistory.TryGetValue(ackSeq, out Vector3 sent))
        {
            predictedAt = sent;
        }
        else if (_seq == 0 || ackSeq == 0)
        {
            // Nothing sent or acknowledged yet (seq 0 means no input has been processed):
            // compare against the current position without the pending correction.
            predictedAt = _pos - _pendingCorrection;
        }
        else
        {
            // An ack whose sent position has already been dropped (too old, or cleared by a hard
            // correction) gives no baseline, so the snapshot is ignored rather than compared
            // against a wrong point.
            return;
        }

        // Acknowledged inputs up to ackSeq are dropped after the baseline is picked; later entries
        // stay for later acks.
        foreach (uint key in _sentHistory.Keys.Where(k => k <= ackSeq).ToList()) _sentHistory.Remove(key);

        Vector3 diff = serverPos - predictedAt;
        diff.Y = 0;
        // Only a flat error over 2 m counts. Smaller drift is left alone so normal latency does
        // not cause constant nudging, and height is ignored because Clamp sets it from the ground
        // anyway.
        if (diff.Length() > ReconcileThreshold)
        {
            _pendingCorrection = diff; // easing is the next Process frame
            _corrections++;
            SmokeLog($"Uzlaştırma: {diff.Length():0.00} m (sunucu {serverPos.X:0.0},{serverPos.Z:0.0})");
        }
    }

    // ==== PROCESS ====
    public override void _Process(double delta)
    {
        if (_player == null) return;
        if (Net.I.AutoTest != null) TrackTutorialFade();
        float dt = (float)delta;
        ProcessHover(delta);

        // --- Input → movement direction relative to the camera ---
        Vector2 input = Vector2.Zero;
        bool walk = false;
        // Smoke mode replaces keyboard input entirely; keys are not read while it runs.
        Vector3? smokeDirection = _smoke ? SmokeStep(delta) : null;
        if (!_dead && !_smoke && GetViewport().GuiGetFocusOwner() is not LineEdit && !UiBlocking)
        {
            if (Keybinds.Held(GameAction.MoveForward)) input.Y -= 1;
            if (Keybinds.Held(GameAction.MoveBack)) input.Y += 1;
            if (Keybinds.Held(GameAction.MoveLeft)) input.X -= 1;
            if (Keybinds.Held(GameAction.MoveRight)) input.X += 1;
            walk = Keybinds.Held(GameAction.Walk);
        }

        Vector3 before = _pos;
        if (smokeDirection is { } dir && dir != Vector3.Zero && !_dead)
        {
            // Smoke movement uses 95% of run speed.
            _pos += dir.Normalized() * 6f * _speedMultiplier * 0.95f * dt;
            _yaw = Mathf.Atan2(-dir.X, -dir.Z);
            _state = MoveState.Run;
        }
        else if (input != Vector2.Zero)
        {
            // input.Y is negative for forward, so it is flipped before scaling the camera's
            // forward vector.
            Vector3 wish = (_camera.FlatRight * input.X + _camera.FlatForward * -input.Y).Normalized();
            float speed = (walk ? 3f : 6f) * _speedMultiplier;
            _pos += wish * speed * dt;
            _yaw = Mathf.Atan2(-wish.X, -wish.Z); // face the direction of travel
            _state = walk ? MoveState.Walk : MoveState.Run;
        }
        else
        {
            _state = MoveState.Idle;
        }

        if (_state != MoveState.Idle) _lastMoveAt = Clock;

        // Ease the reconciliation error out over a few frames; snap when it is tiny.
        if (_pendingCorrection != Vector3.Zero)
        {
            // This removes 10×dt of the remaining error each frame. At 60 fps that is about 1/6,
            // so a 3 m error shrinks to under a centimetre in a few dozen frames. Once it falls
            // below 0.01 m the rest is applied in one step so it never lingers.
            Vector3 step = _pendingCorrection * Mathf.Min(1f, dt * 10f);
            if (_pendingCorrection.Length() < 0.01f) step = _pendingCorrection;
            _pos += step;
            _pendingCorrection -= step;
        }

        // Wall slide — same geometry the server simulates
        if (_pos != before)
        {
            (float slideX, float slideZ) = WorldBuilder.Geometry
                .MoveWithSlide(before.X, before.Z, _pos.X, _pos.Z, radius: PlayerRadius);
            _pos = new Vector3(slideX, _pos.Y, slideZ);
        }

        // Clamp runs after the slide so the final position is always in bounds and on the ground.
        _pos = Clamp(_pos);
        _player.Position = _pos;
        _player.SetMoveState(_state);
        Footsteps(delta);
        _player.Rotation = new Vector3(0, RemoteEntity.TurnToward(_player.Rotation.Y, _yaw, dt), 0);
        ProcessJump();
        _camera.Follow(CameraFocus);

        SendMoveInput(delta);

        // Remote entities use an adaptive clock with a small safety dead-reckoning margin: we render
        // at `Now - renderOffset - InterpolationDelay`, and smoothly nudge renderOffset
        // toward the measured stable `_clockOffset` to track network condition.
        double targetOffset = _clockOffset;
        // NaN is the first-frame state. Snapping keeps a large offset jump (over 0.25 s) from
        // taking seconds to settle. Otherwise the offset moves at most 0.1 s per second of real
        // time, so remote playback never visibly jumps.
        if (double.IsNaN(_renderOffset) || Math.Abs(_renderOffset - targetOffset) > 0.25)
            _renderOffset = targetOffset; // snap when far away
        else
            _renderOffset = Mathf.MoveToward((float)(_renderOffset - targetOffset), 0f, (float)delta * 0.1f) + targetOffset;
        // Rendering remotes InterpolationDelay behind the estimated server time keeps a sample on
        // both sides of the render time for interpolation.
        double renderTime = Now - _renderOffset - InterpolationDelay;
        foreach (RemoteEntity remote in _remotes.Values) remote.Update(renderTime);

        ProcessCombat(delta);
        ProcessItems();
        ProcessQuests(delta);
        ProcessCrafting();
        ProcessTelegraphs();
        ProcessBoss();
        ProcessUx(delta);
        ProcessBoyWar(delta);
        ProcessAchievements();
        ProcessZones(delta);
        ProcessAudio(delta);
        UpdateHud();
    }

    private void Footsteps(double delta)
    {
        if (_player.Animator != null) return; // the clip's foot planting reads better than a beep
        if (_state == MoveState.Idle || _dead)
        {
            _stepTimer = 0.15;
            // Resetting to 0.15 keeps the first step shortly after movement starts instead of
            // immediately.
            return;
        }

        _stepTimer -= delta;
        if (_stepTimer > 0) return;
        // Walking cadence is slower than running - 3 m/s over 1.5 m strides vs 6 m/s over
        // 2.0 m, so the rhythm matches the feet actually on screen.
        _stepTimer = _state == MoveState.Walk ? 0.5 : 0.34;
        Sfx.Play(this, Sfx.Pick(Sfx.Steps), volumeDb: -22, pitchJitter: 0.1f);
    }

    // ==== OUTGOING ====
    private void SendMoveInput(double delta)
    {
        if (_dead || Net.I.ChangingZone) return;

        _sendTimer += delta;
        _sinceLastSend += delta;
        double interval = 0.1;
        if (_sendTimer < interval) return;
        // The leftover time is kept but capped at one interval, so a long frame sends once instead
        // of firing a burst of catch-up sends.
        _sendTimer = Math.Min(_sendTimer - interval, interval);

        // Only send when something changed, or once a second.
        if (_pos.DistanceSquaredTo(_lastSentPos) <= 0.0001f
            && Mathf.Abs(Mathf.AngleDifference(_lastSentYaw, _yaw)) <= 0.01f
            && _state == _lastSentState && _sinceLastSend < 1) return;

        _seq++;
        Net.I.Send(new MoveInput(_seq, ToNet(_pos), _yaw, _state), DeliveryMethod.Sequenced);
        _sentHistory[_seq] = _pos;
        // History is capped at 64 by dropping the oldest sequence. An ack older than that falls
        // into the early return in Reconcile.
        if (_sentHistory.Count > 64) _sentHistory.Remove(_sentHistory.Keys.Min());
        _lastSentPos = _pos;
        _lastSentYaw = _yaw;
        _lastSentState = _state;
        _sinceLastSend = 0;
    }

    // ==== HUD/DEBUG ====
    private void UpdateHud()
    {
        bool connected = Net.I.Connected;
        _hud.SetStats($"Konum: {_pos.X:0.0} / {_pos.Z:0.0}\n"
                      + $"Ping: {Net.I.Ping} ms   FPS: {Engine.GetFramesPerSecond():0}\n"
                      + $"Görünen varlık: {_remotes.Count + 1}   Snapshot: {_snapshots}   Düzeltme: {_corrections}\n"
                      + CombatSummary() + "\n" + ItemSummary() + "\n" + QuestSummary() + "\n" + CraftSummary() + "\n" + ZoneSummary() + "\n"
                      + AudioStatus() + "\n"
                      + $"Bağlantı: {(connected ? "bağlı" : "kopuk")}");
    }

    // ==== COORDINATE HELPERS ====
    public static Vector3 ToGodot(Vec3 v) =>
        new (v.X, float.IsFinite(v.Y) ? v.Y : WorldBuilder.HeightAt(v.X, v.Z), v.Z); // Y=NaN says only "the ground line" without invalidating X/Z
    public static Vector3 Ground(Vec3 v) => new (v.X, WorldBuilder.HeightAt(v.X, v.Z), v.Z);
    public static Vec3 ToNet(Vector3 v) => new (v.X, v.Y, v.Z);

    /// <summary>Keeps the position inside the map bounds and puts it on the ground height.</summary>
    public static Vector3 Clamp(Vector3 p)
    {
        float x = Mathf.Clamp(p.X, 0, WorldBuilder.Size);
        float z = Mathf.Clamp(p.Z, 0, WorldBuilder.Size);
        return new Vector3(x, WorldBuilder.HeightAt(x, z), z);
    }

    private void SyncBeacons(FireList l)
    {
        if (_beaconRoot == null) { _beaconRoot = new Node3D { Name = "YolAtesleri" }; AddChild(_beaconRoot); }

        System.Collections.Generic.HashSet<string> ids = l.Fires.Select(f => f.Id).ToHashSet();
        // Beacons missing from the new list are freed. The list is copied first because the
        // dictionary is changed inside the loop.
        foreach (string gone in _beacons.Keys.Where(k => !ids.Contains(k)).ToList())
        {
            _beacons[gone].QueueFree();
            _beacons.Remove(gone);
        }
        foreach (FireInfo f in l.Fires)
        {
            if (!_beacons.TryGetValue(f.Id, out FireBeacon beacon))
            {
                beacon = new FireBeacon { FireId = f.Id, Name = $"Ates_{f.Id}", Position = new Vector3(f.X, WorldBuilder.HeightAt(f.X, f.Z), f.Z) };
                _beaconRoot.AddChild(beacon);
                _beacons[f.Id] = beacon;
            }
            // The list sync always uses animate: false. Only a discovery message sets animate: true.
            beacon.SetLit(f.Discovered, animate: false);
        }
    }

    private void OnFireDiscovered(FireDiscovered d)
    {
        if (_beacons.TryGetValue(d.FireId, out FireBeacon b)) b.SetLit(true, animate: true);
        UlakIcons.PlayEvent("fire_discover");
    }

    private void OnFireChannelStart(FireChannel c)
    {
        _fireChanneling = true;
        // Setting _fireStopAt to -10 puts any earlier channel end far outside the 2 s arrival
        // window.
        _fireStopAt = -10;
        _channelFx?.QueueFree();
        _channelFx = FireBeacon.TravelMotes();
        _player.AddChild(_channelFx);
        string near = _fireWindow.List?.NearFireId;
        if (near != null && _beacons.TryGetValue(near, out FireBeacon b)) b.ChannelPulse(c.Duration);
        UlakIcons.PlayEvent("fire_travel");
    }

    /// <param name="reason">"" = the sending is over - play the leaving flash. Anything else = the
    /// travel ended without ever arriving, and the flash is skipped.</param>
    private void OnFireChannelEnd(string reason)
    {
        _channelFx?.QueueFree();
        _channelFx = null;
        // A non-empty reason means the travel was cancelled, so no arrival is expected.
        if (reason.Length > 0) { _fireChanneling = false; return; }
        _fireStopAt = FxNow;
        FireBeacon.Burst(this, _pos + new Vector3(0, 0.4f, 0), new Color(2.2f, 1.7f, 0.8f), 26, 1.2f, 3.0f, 0.08f);
        // The blink and the channel end can arrive in either order. If the blink came less than
        // 0.6 s before, this is the arrival. Otherwise OnFireBlink completes it within 2 s.
        if (FxNow - _lastBlinkAt < 0.6) OnFireArrival();
    }

    private void OnFireBlink()
    {
        _lastBlinkAt = FxNow;
        // Counts as the arrival only while a travel is pending and its channel ended moments ago.
        if (_fireChanneling && FxNow - _fireStopAt < 2) OnFireArrival();
    }

    private void OnFireArrival()
    {
        _fireChanneling = false;
        _fireStopAt = -10;
        FireBeacon.ArrivalFx(this, _pos);
        FireBeacon nearWorld = _beacons.Values.OrderBy(b => b.Position.FlatDistanceTo(_pos)).FirstOrDefault();
        // The arrival burst plays only if a beacon lies within 12 m of the landing point.
        if (nearWorld != null && nearWorld.Position.FlatDistanceTo(_pos) < 12f) nearWorld.ArrivalBurst();
        UlakIcons.PlayEvent("fire_travel");
    }

    // ==== GENERAL SLOTS (BYR-119) ====
    private void InitGeneral()
    {
        _hud.Bar.MountInfo = MountInfo;
        _skillBook.MountInfo = MountInfo;
    }

    private (string, string) MountInfo()
    {
        string id = _items.Equipment[10]?.TemplateId;
        return (id, MountName(id));
    }

    private void RefreshGeneral()
    {
        _hud.Bar.RefreshGeneral();
        _skillBook.RefreshGeneral();
    }

    /// <summary>The shared action behind a general slot, whether from its key or the bar.</summary>
    private void UseGeneral(string id)
    {
        _generalUses++;
        switch (id)
        {
            case "zipla": TryJump(); break;                    // BDM-11 v1.6-EK-2
            case "etkilesim": Interact(); break;               // BDM-10
            case "oto_saldiri": SetAutoAttack(!_autoAttack, send: true); break; // BYR-139
            case "hedef": CycleTarget(); break;                // BDM-12
            case "binek": ToggleMount(); break;                // BYR-104
        }
    }

    private bool GeneralUnusable(string id)
    {
        if (_dead) return true;
        // The mount slot is unusable while equipment slot 10 is empty.
        return id == "binek" && _items.Equipment[10] == null;
    }

    // ==== BDM-10: interaction - the server decides what is available ====
    private void Interact()
    {
        if (_dead) return;
        Avatar best = null;
        float score = float.MaxValue;
        foreach (RemoteEntity r in _remotes.Values)
        {
            Avatar a = r.Avatar;
            if (a.Kind != EntityKind.WorldObject) continue;
            float d = new Vector2(a.Position.X - _pos.X, a.Position.Z - _pos.Z).Length();
            // Only props within 4.4 m on the ground plane are candidates.
            if (d > 4.4f) continue;
            // Objects with an interact marker come first; distance breaks ties.
            float s = d - (a.Marker == Evvelia.Shared.QuestMarker.Objective ? 100f : 0);
            if (s < score) { score = s; best = a; }
        }
        if (best != null) { Net.I.Send(new ObjectUse(best.EntityId), DeliveryMethod.ReliableOrdered); return; }
        TryGather(null); // nothing to use nearby: try gathering instead
    }

    // ==== ITEMS ====

    /// <summary>Builds the items window and wires its notices to the HUD.</summary>
    private void InitItems()
    {
        _itemsUi = new ItemsUi
        {
            State = _items, Name = "Esyalar",
            Class = _enter.Character.Class, MainStat = _enter.Character.Class switch
            {
                CharacterClass.Mergen => Evvelia.Shared.StatType.Ceviklik,
                CharacterClass.Kam => Evvelia.Shared.StatType.Ruh,
                _ => Evvelia.Shared.StatType.Guc,
            }, Side = _enter.Character.Side, CharacterName = _enter.Character.Name,
        };
        _itemsUi.Notice += (text, error) => { if (error) _hud.Error(text); else _hud.Flash(text); };
        AddChild(_itemsUi);
    }

    // ==== BYR-030 v1.4: weapon -> avatar grip item ====
    /// <summary>Any gear change: weapon, offhand, armor, the preview avatar's too - otherwise
    /// the window keeps showing the gear you had when you first opened it.</summary>
    private void RefreshGear()
    {
        Evvelia.Shared.Protocol.ItemTemplateInfo weapon = _items.Template(_items.Equipment[5]?.TemplateId);
        Evvelia.Shared.Protocol.ItemTemplateInfo offhand = _items.Template(_items.Equipment[6]?.TemplateId);
        _player.SetGear(weapon?.Rarity, offhand?.Rarity);
        RefreshGeneral();
        _itemsUi.SetPreviewGear(weapon?.Rarity, offhand?.Rarity);
        SmokeLog($"Silah görünümü: {weapon?.Name ?? "-"} / {offhand?.Name ?? "-"} → kademe {_player.GearTier}, parça={_player.GearPieces}");
        ArmorLook look = Armor.FromItems(_items);
        _player.SetArmor(look);
        _itemsUi.SetPreviewArmor(look);
        SmokeLog($"Zırh görünümü: {look} → parça={_player.ArmorPieces}");
    }
}
