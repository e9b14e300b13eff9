/*
 * Handles dungeon instance and portal feedback on the client. OnZoneMessage routes InstanceInfo
 * and InstanceError. Each InstanceInfo replaces the stored `_instance`, announces newly cleared
 * encounters and rebuilds the encounter panel. ProcessZones runs on a quarter-second timer: it
 * refreshes the footer countdown and tracks the nearest portal for a hint. InteractPortal sends
 * the portal request. The cast handlers report interruptible casts and successful kicks, and
 * ZoneSummary turns zone and instance state into one status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using LiteNetLib;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

public partial class World : Node3D, INetHandler
{
    /// <summary>
    /// Returns true only for InstanceInfo and InstanceError; any other message returns false and is
    /// left unhandled here.
    /// </summary>
    private bool OnZoneMessage(IMessage message)
    {
        switch (message)
        {
            case InstanceInfo ii: OnInstanceInfo(ii); return true;
            case InstanceError err:
                _instanceErrors++;
                var reason = Texts.InstanceError(err.Code, err.Text);
                _hud.Error(reason, 2);
                Chat.System(reason);
                SmokeLog($"Geçit reddedildi: {err.Code} — {err.Text}");
                Net.I.AutoTest?.Log($"InstanceError {err.Code}");
                return true;
            default: return false;
        }
    }

    private void OnInstanceInfo(InstanceInfo ii)
    {
        // Keeps the previous info so encounter states can be compared before it is overwritten.
        var old = _instance;
        _instance = ii;
        // The receive time lets the footer count ResetInSeconds down locally between server
        // updates.
        _instanceInfoAt = Clock;
        // Mark "boss kill" to the player.
        if (old != null)
        {
            // Encounters are matched by index up to the shorter array. Only a change into Success
            // is announced. For example, old [InCombat, Idle] and new [Success, Idle] announce the
            // first encounter once.
            for (var i = 0; i < ii.Encounters.Length && i < old.Encounters.Length; i++)
                if (ii.Encounters[i].State == EncounterState.Success && old.Encounters[i].State != EncounterState.Success)
                {
                    _hud.Emote(ii.Encounters[i].Name + " temizlendi!", 4);
                    Sfx.Ui("ui_quest_complete", -5);
                }
        }
        RefreshInstancePanel();
    }

    private void RefreshInstancePanel()
    {
        var ii = _instance;
        if (ii == null || _encounterList == null) return;
        // The whole list is rebuilt on every update; QueueFree defers removal of the old labels.
        foreach (var child in _encounterList.GetChildren()) child.QueueFree();
        foreach (var e in ii.Encounters)
        {
            var (mark, color) = e.State switch
            {
                EncounterState.InCombat => ("⚔", new Color("ff9a6a")),
                EncounterState.Success => ("✓", new Color("7ee07a")),
                _ => ("○", Ui.TextColor),
            };
            // The alive/total count is dropped once an encounter is cleared.
            var label = Ui.Label($"{mark} {e.Name}  {(e.State == EncounterState.Success ? "" : $"{e.Alive}/{e.Total}")}", 14, color);
            label.TooltipText = $"{e.Name}: {Texts.EncounterState(e.State)}" + (e.Boss.Length > 0 ? $" · patron: {e.Boss}" : "");
            // Pass lets the tooltip appear while mouse events continue to controls underneath.
            label.MouseFilter = Control.MouseFilterEnum.Pass;
            _encounterList.AddChild(label);
        }
        UpdateInstanceFooter();
    }

    private void UpdateInstanceFooter()
    {
        var ii = _instance;
        if (ii == null || _instanceFooter == null) return;
        var lines = new List<string> { $"Kişi: {ii.Players}/{ii.MaxPlayers}" };
        // Elapsed time is subtracted from the server's figure. With ResetInSeconds 30 received 12
        // s ago, the footer shows 18.
        var resetIn = ii.ResetInSeconds - (Clock - _instanceInfoAt);
        if (ii.ResetInSeconds > 0 && resetIn > 0) lines.Add($"Herkes düştü: {resetIn:0} sn sonra sıfırlanır");
        // LockedUntil is Unix milliseconds; 0 or less adds no lock line.
        if (ii.LockedUntil > 0) lines.Add($"Kilit: {DateTimeOffset.FromUnixTimeMilliseconds(ii.LockedUntil).ToLocalTime():dd.MM HH:mm}'e kadar");
        _instanceFooter.Text = string.Join("\n", lines);
    }

    /// <summary>Instance UI and portal interaction/HUD — not at snapshot rate.</summary>
    private void ProcessZones(double delta)
    {
        _zoneUiTimer -= delta;
        if (_zoneUiTimer > 0) return;
        // Resets the throttle so this work runs about four times a second rather than every frame.
        _zoneUiTimer = 0.25;
        UpdateInstanceFooter();
        // Find the closest portal and hint that right-click uses it.
        Avatar best = _remotes.Values.Select(r => r.Avatar).Where(a => a.Kind == EntityKind.Portal)
            .OrderBy(a => a.Position.DistanceTo(_pos)).FirstOrDefault(a => a.Position.DistanceTo(_pos) < 7f);
        // Flashes only when the nearest portal changes to a different one, so the hint is not
        // repeated every tick.
        if (best != null && best != _nearPortal) _hud.Flash(best.DisplayName + ": sağ tıkla geç", 3);
        _nearPortal = best;
    }

    private void InteractPortal(Avatar portal)
    {
        // The 8-unit limit exceeds the 7-unit hint radius, so a hinted portal is in range when the
        // hint appears.
        if (portal.Position.DistanceTo(_pos) > 8f) { _hud.Error(Texts.InstanceError("too_far", ""), 2); return; }
        Net.I.Send(new PortalInteract(portal.EntityId), DeliveryMethod.ReliableOrdered);
        SmokeLog($"Geçit kullanılıyor: {portal.DisplayName}");
    }

    private void OnInterruptibleCast(CastStart cs)
    {
        var caster = Find(cs.CasterId)?.DisplayName ?? "Düşman";
        // The emote lasts the cast time, but never less than 2 seconds.
        _hud.Emote($"{caster}: {SkillName(cs.SkillId)} — kes!", Math.Max(2f, cs.CastTime));
        Chat.Add(ChatChannel.Combat, $"[color=#d9a6ff]{ChatUi.Escape(caster)} {ChatUi.Escape(SkillName(cs.SkillId))} okuyor! Kesme yeteneğinle (Bozkurt Hamlesi, Tuzak, Erlik'in Zinciri) sustur.[/color]");
        SmokeLog($"Kesilebilir cast: {SkillName(cs.SkillId)} ({cs.CastTime:0.#} sn, r={cs.Radius:0} m)");
    }

    private void OnCastKicked(CastInterrupted ci)
    {
        _kicks++;
        var caster = Find(ci.CasterId);
        // The text is placed 1.2 units above the caster's height.
        if (caster != null) FloatingText.Spawn(this, caster.GlobalPosition + Vector3.Up * (caster.Height + 1.2f), Texts.Kicked, new Color("d9a6ff"), 64, 2);
        Chat.Add(ChatChannel.Combat, $"[color=#d9a6ff]{ChatUi.Escape(SkillName(ci.SkillId))} kesildi![/color]");
    }

    private string ZoneSummary()
    {
        // One symbol per encounter, in array order; empty when no instance info has arrived.
        var emp = _instance != null ? "   Zindan: " + string.Join(" ", _instance.Encounters.Select(e => e.State == EncounterState.Success ? "✓" : e.State == EncounterState.InCombat ? "⚔" : "○")) : "";
        return $"Bölge: {GameConstants.ZoneName(_enter.ZoneId)} (#{_enter.ZoneId}, harita {Net.I.MapId})   Bölge değişimi: {Net.I.ZoneChanges}{emp}   Kesme: {_kicks}";
    }
}
