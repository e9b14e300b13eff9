using System.Collections.Generic;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

/// <summary>
/// Sınıf duruşu: bekleme kliplerinin üst gövdesi (omurga, boyun, baş, köprücük, kol) stile göre
/// model uzayında eğilerek yeniden pişirilir — alp göğsü açık, mergen tetikte, kam yaşlı ve öne
/// eğik. Bacaklar ve leğen klipte kaldığından ayaklar kaymaz. Ölçümler bench içindir.
/// </summary>
public static class ClassIdle
{
    /// <summary>Bir stilin ana beklemeden başka pişirdiği bekleme klipleri.</summary>
    public static readonly string[] Clips = { "Idle", "Idle_B", "Idle_FoldArms" };

    /// <summary>Pişirilen klip başına (stil/klip): yarı sürede kaynak ve pişmiş duruş
    /// (leğen öne, göğüs öne, baş öne, leğen yüksekliği; m) ve en büyük ayak kayması.</summary>
    public static readonly Dictionary<string, (Vector4 Half, Vector4 Lift, float Slide)> Probe = new();
    /// <summary>Leğenin dinlenme yüksekliği (ayaklar üstünde, m).</summary>
    public static readonly Dictionary<string, float> RestHeight = new();
    /// <summary>Pişmiş klibin tamamında en çok baş öne ve leğen çökmesi (m).</summary>
    public static readonly Dictionary<string, (float Head, float Sink)> Worst = new();

    /// <summary>Baş bu kadar öne ya da leğen bu kadar aşağı giderse duruş dik sayılmaz.</summary>
    private const float MaxHeadForward = 0.22f, MaxSink = 0.1f;
    private const int Samples = 24;

    public static IdleStyle StyleOf(CharacterClass cls) => cls switch
    {
        CharacterClass.Alp => IdleStyle.Alp,
        CharacterClass.Mergen => IdleStyle.Mergen,
        CharacterClass.Kam => IdleStyle.Kam,
        _ => IdleStyle.None,
    };

    /// <summary>Kemik başına model uzayında eğim (derece): X öne eğilme, Y dönüş, Z yana yatma.</summary>
    private static (string Bone, Vector3 Deg)[] Offsets(IdleStyle style, bool combat) => (style, combat) switch
    {
        (IdleStyle.Alp, false) => new[] { ("spine_02", new Vector3(-2f, 0f, 0f)), ("spine_03", new Vector3(-4f, 0f, 0f)), ("neck_01", new Vector3(2f, 0f, 0f)),
            ("clavicle_l", new Vector3(-3f, 0f, 0f)), ("clavicle_r", new Vector3(-3f, 0f, 0f)) },
        (IdleStyle.Alp, true) => new[] { ("spine_01", new Vector3(6f, 0f, 0f)), ("spine_03", new Vector3(3f, 8f, 0f)), ("Head", new Vector3(-4f, -6f, 0f)),
            ("upperarm_l", new Vector3(-18f, 0f, 0f)), ("upperarm_r", new Vector3(-12f, 0f, 0f)) },
        (IdleStyle.Mergen, false) => new[] { ("spine_01", new Vector3(2f, 0f, 0f)), ("spine_03", new Vector3(2f, -4f, 0f)), ("Head", new Vector3(3f, 5f, 0f)) },
        (IdleStyle.Mergen, true) => new[] { ("spine_01", new Vector3(5f, 0f, 0f)), ("spine_03", new Vector3(3f, -12f, 0f)), ("Head", new Vector3(-2f, 10f, 0f)),
            ("upperarm_l", new Vector3(-20f, 0f, 0f)) },
        (IdleStyle.Kam, false) => new[] { ("spine_02", new Vector3(6f, 0f, 0f)), ("spine_03", new Vector3(7f, 0f, 0f)), ("neck_01", new Vector3(5f, 0f, 0f)),
            ("Head", new Vector3(-5f, 0f, 2f)) },
        (IdleStyle.Kam, true) => new[] { ("spine_02", new Vector3(4f, 0f, 0f)), ("spine_03", new Vector3(4f, 0f, 0f)), ("Head", new Vector3(-4f, 0f, 0f)),
            ("upperarm_r", new Vector3(-25f, 0f, 0f)) },
        (IdleStyle.Demirci, _) => new[] { ("spine_03", new Vector3(-3f, 0f, 0f)), ("clavicle_l", new Vector3(0f, 0f, -4f)), ("clavicle_r", new Vector3(0f, 0f, 4f)) },
        (IdleStyle.Tuccar, _) => new[] { ("spine_01", new Vector3(-3f, 0f, 0f)), ("neck_01", new Vector3(3f, 0f, 0f)), ("Head", new Vector3(2f, 4f, 0f)) },
        _ => System.Array.Empty<(string, Vector3)>(),
    };

    /// <summary>Klibin stile göre pişmiş kopyası; stilin kemiklerinden hiçbiri iskelette yoksa null.
    /// <paramref name="combat"/> savaş beklemesini (silah hazır) pişirir.</summary>
    public static Animation? Bake(Skeleton3D skel, Node3D root, Animation src, IdleStyle style, string clip, bool combat)
    {
        var offsets = Offsets(style, combat);
        // Model space: the model faces +Z, so leaning forward turns about +X.
        var rootBasis = Models.RelativeTo(root, skel).Basis.Orthonormalized();
        var toSkel = rootBasis.Inverse();
        Vector3 right = (toSkel * Vector3.Right).Normalized(), up = (toSkel * Vector3.Up).Normalized(),
            fwd = (toSkel * Vector3.Back).Normalized();
        var anim = (Animation)src.Duplicate();
        anim.LoopMode = Animation.LoopModeEnum.Linear;
        bool any = false;
        foreach (var (name, deg) in offsets)
        {
            int b = skel.FindBone(name);
            if (b < 0) continue;
            any = true;
            var turn = new Quaternion(up, Mathf.DegToRad(deg.Y)) * new Quaternion(right, Mathf.DegToRad(deg.X))
                * new Quaternion(fwd, Mathf.DegToRad(deg.Z));
            // The skeleton-space turn is carried into the bone's local frame through its parent's
            // rest orientation, so the bone turns in model space whatever its own axes are.
            int parent = skel.GetBoneParent(b);
            var p = parent >= 0 ? skel.GetBoneGlobalRest(parent).Basis.GetRotationQuaternion() : Quaternion.Identity;
            var local = (p.Inverse() * turn * p).Normalized();
            int t = RotationTrack(anim, skel, b);
            if (t < 0)
            {
                t = anim.AddTrack(Animation.TrackType.Rotation3D);
                anim.TrackSetPath(t, new NodePath(RootPath(anim) + ":" + name));
                anim.RotationTrackInsertKey(t, 0, skel.GetBoneRest(b).Basis.GetRotationQuaternion());
            }
            for (int k = 0; k < anim.TrackGetKeyCount(t); k++)
                anim.TrackSetKeyValue(t, k, (local * anim.TrackGetKeyValue(t, k).AsQuaternion()).Normalized());
        }
        if (!any) return null;
        Measure(skel, root, src, anim, $"{style}/{clip}" + (combat ? "/savas" : ""));
        return anim;
    }

    /// <summary>Stilin bu klipteki pişmiş duruşu dik mi (ölçülmemişse dik sayılır).</summary>
    public static bool Upright(IdleStyle style, string clip) =>
        !Worst.TryGetValue($"{style}/{clip}", out var w) || (w.Head <= MaxHeadForward && w.Sink <= MaxSink);

    private static int RotationTrack(Animation anim, Skeleton3D skel, int bone)
    {
        for (int t = 0; t < anim.GetTrackCount(); t++)
            if (anim.TrackGetType(t) == Animation.TrackType.Rotation3D
                && skel.FindBone(anim.TrackGetPath(t).GetConcatenatedSubNames()) == bone)
                return t;
        return -1;
    }

    /// <summary>Klipteki iskelet yolu (ilk kemik izinin düğüm kısmı).</summary>
    private static string RootPath(Animation anim)
    {
        for (int t = 0; t < anim.GetTrackCount(); t++)
        {
            string p = anim.TrackGetPath(t).ToString();
            int c = p.IndexOf(':');
            if (c > 0) return p[..c];
        }
        return "Skeleton3D";
    }

    private static void Measure(Skeleton3D skel, Node3D root, Animation src, Animation baked, string key)
    {
        int pelvis = skel.FindBone("pelvis"), chest = skel.FindBone("spine_03"), head = skel.FindBone("Head");
        int footL = skel.FindBone("foot_l"), footR = skel.FindBone("foot_r");
        if (pelvis < 0 || chest < 0 || head < 0 || footL < 0 || footR < 0) return;
        var toRoot = Models.RelativeTo(root, skel);
        var restFeet = ((toRoot * skel.GetBoneGlobalRest(footL)).Origin + (toRoot * skel.GetBoneGlobalRest(footR)).Origin) * 0.5f;
        float rest = (toRoot * skel.GetBoneGlobalRest(pelvis)).Origin.Y - restFeet.Y;
        Vector4 Stance(Transform3D[] g)
        {
            var feet = ((toRoot * g[footL]).Origin + (toRoot * g[footR]).Origin) * 0.5f;
            Vector3 P(int b) => (toRoot * g[b]).Origin - feet;
            return new Vector4(P(pelvis).Z, P(chest).Z, P(head).Z, P(pelvis).Y);
        }
        float len = Mathf.Max(0.001f, src.Length);
        var half = Stance(Pose(skel, src, len * 0.5f));
        var lift = Stance(Pose(skel, baked, len * 0.5f));
        float slide = 0f, worstHead = 0f, worstSink = 0f;
        for (int i = 0; i <= Samples; i++)
        {
            float t = len * i / Samples;
            var a = Pose(skel, src, t);
            var b = Pose(skel, baked, t);
            slide = Mathf.Max(slide, Mathf.Max((toRoot * a[footL]).Origin.DistanceTo((toRoot * b[footL]).Origin),
                (toRoot * a[footR]).Origin.DistanceTo((toRoot * b[footR]).Origin)));
            var s = Stance(b);
            worstHead = Mathf.Max(worstHead, s.Z);
            worstSink = Mathf.Max(worstSink, rest - s.W);
        }
        Probe[key] = (half, lift, slide);
        RestHeight[key] = rest;
        Worst[key] = (worstHead, worstSink);
    }

    /// <summary>Klibin <paramref name="time"/> anındaki kemik pozları iskelet uzayında.</summary>
    private static Transform3D[] Pose(Skeleton3D skel, Animation anim, float time)
    {
        int n = skel.GetBoneCount();
        var pos = new Vector3[n];
        var rot = new Quaternion[n];
        var scale = new Vector3[n];
        for (int b = 0; b < n; b++)
        {
            var r = skel.GetBoneRest(b);
            pos[b] = r.Origin;
            rot[b] = r.Basis.GetRotationQuaternion();
            scale[b] = r.Basis.Scale;
        }
        for (int t = 0; t < anim.GetTrackCount(); t++)
        {
            int b = skel.FindBone(anim.TrackGetPath(t).GetConcatenatedSubNames());
            if (b < 0) continue;
            switch (anim.TrackGetType(t))
            {
                case Animation.TrackType.Position3D: pos[b] = anim.PositionTrackInterpolate(t, time); break;
                case Animation.TrackType.Rotation3D: rot[b] = anim.RotationTrackInterpolate(t, time); break;
                case Animation.TrackType.Scale3D: scale[b] = anim.ScaleTrackInterpolate(t, time); break;
            }
        }
        var global = new Transform3D[n];
        var done = new bool[n];
        Transform3D G(int b)
        {
            if (done[b]) return global[b];
            var local = new Transform3D(new Basis(rot[b].Normalized()) * Basis.FromScale(scale[b]), pos[b]);
            int parent = skel.GetBoneParent(b);
            global[b] = parent >= 0 ? G(parent) * local : local;
            done[b] = true;
            return global[b];
        }
        for (int b = 0; b < n; b++) G(b);
        return global;
    }
}
