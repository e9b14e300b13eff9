// Stand-in for the Godot engine API (Godot 4 C#): Skeleton3D (a bone list with rests and poses,
// global poses from the hierarchy), SkeletonModifier3D (run by its skeleton each frame, as in
// Godot 4.5), BoneAttachment3D (follows its bone) and Skin (bind list). Nothing is skinned.
namespace Godot;

public partial class Skeleton3D : Node3D
{
    public enum ModifierCallbackModeProcessEnum : long { Physics = 0, Idle = 1, Manual = 2 }

    sealed class Bone
    {
        public string Name = "";
        public int Parent = -1;
        public Transform3D Rest = Transform3D.Identity;
        public Vector3 Position;
        public Quaternion Rotation = Quaternion.Identity;
        public Vector3 Scale = Vector3.One;
        public bool Enabled = true;
    }

    readonly List<Bone> _bones = new();

    public Skeleton3D() { }

    public ModifierCallbackModeProcessEnum ModifierCallbackModeProcess { get; set; } = ModifierCallbackModeProcessEnum.Idle;

    bool Valid(int boneIdx, string what)
    {
        if (boneIdx >= 0 && boneIdx < _bones.Count) return true;
        GD.PushError($"{what}: bone index {boneIdx} out of range ({_bones.Count} bones).");
        return false;
    }

    public int GetBoneCount() => _bones.Count;
    public int FindBone(string name) => _bones.FindIndex(b => b.Name == name);
    public string GetBoneName(int boneIdx) => Valid(boneIdx, "get_bone_name") ? _bones[boneIdx].Name : "";
    public int GetBoneParent(int boneIdx) => Valid(boneIdx, "get_bone_parent") ? _bones[boneIdx].Parent : -1;

    public int[] GetBoneChildren(int boneIdx) =>
        Valid(boneIdx, "get_bone_children") ? Enumerable.Range(0, _bones.Count).Where(i => _bones[i].Parent == boneIdx).ToArray() : System.Array.Empty<int>();

    public Transform3D GetBoneRest(int boneIdx) => Valid(boneIdx, "get_bone_rest") ? _bones[boneIdx].Rest : Transform3D.Identity;

    public Transform3D GetBoneGlobalRest(int boneIdx)
    {
        if (!Valid(boneIdx, "get_bone_global_rest")) return Transform3D.Identity;
        var t = _bones[boneIdx].Rest;
        for (int p = _bones[boneIdx].Parent; p >= 0; p = _bones[p].Parent) t = _bones[p].Rest * t;
        return t;
    }

    public Vector3 GetBonePosePosition(int boneIdx) => Valid(boneIdx, "get_bone_pose_position") ? _bones[boneIdx].Position : Vector3.Zero;
    public Quaternion GetBonePoseRotation(int boneIdx) => Valid(boneIdx, "get_bone_pose_rotation") ? _bones[boneIdx].Rotation : Quaternion.Identity;
    public Vector3 GetBonePoseScale(int boneIdx) => Valid(boneIdx, "get_bone_pose_scale") ? _bones[boneIdx].Scale : Vector3.One;
    public void SetBonePosePosition(int boneIdx, Vector3 position) { if (Valid(boneIdx, "set_bone_pose_position")) _bones[boneIdx].Position = position; }
    public void SetBonePoseRotation(int boneIdx, Quaternion rotation) { if (Valid(boneIdx, "set_bone_pose_rotation")) _bones[boneIdx].Rotation = rotation; }
    public void SetBonePoseScale(int boneIdx, Vector3 scale) { if (Valid(boneIdx, "set_bone_pose_scale")) _bones[boneIdx].Scale = scale; }

    /// <summary>The bone's pose relative to its parent bone: rotation and scale, then position.</summary>
    public Transform3D GetBonePose(int boneIdx)
    {
        if (!Valid(boneIdx, "get_bone_pose")) return Transform3D.Identity;
        var b = _bones[boneIdx];
        return new Transform3D(new Basis(b.Rotation) * Basis.FromScale(b.Scale), b.Position);
    }

    public void SetBonePose(int boneIdx, Transform3D pose)
    {
        if (!Valid(boneIdx, "set_bone_pose")) return;
        var b = _bones[boneIdx];
        b.Position = pose.Origin;
        b.Rotation = pose.Basis.GetRotationQuaternion();
        b.Scale = pose.Basis.Scale;
    }

    public void ResetBonePoses()
    {
        for (int i = 0; i < _bones.Count; i++) SetBonePose(i, _bones[i].Rest);
    }

    /// <summary>The bone's pose relative to the skeleton: the parent chain of poses.</summary>
    public Transform3D GetBoneGlobalPose(int boneIdx)
    {
        if (!Valid(boneIdx, "get_bone_global_pose")) return Transform3D.Identity;
        var t = GetBonePose(boneIdx);
        for (int p = _bones[boneIdx].Parent; p >= 0; p = _bones[p].Parent) t = GetBonePose(p) * t;
        return t;
    }

    public void SetBoneGlobalPose(int boneIdx, Transform3D pose)
    {
        if (!Valid(boneIdx, "set_bone_global_pose")) return;
        int parent = _bones[boneIdx].Parent;
        SetBonePose(boneIdx, parent >= 0 ? GetBoneGlobalPose(parent).AffineInverse() * pose : pose);
    }

    internal override void EngineProcess(double delta)
    {
        base.EngineProcess(delta);
        if (ModifierCallbackModeProcess == ModifierCallbackModeProcessEnum.Idle) UpdateSkeleton(delta);
    }

    /// <summary>Godot's skeleton update: the active modifiers (child order) change the poses,
    /// blended by their influence; attachments follow the modified bones; then the poses the
    /// modifiers changed are restored, so their work does not accumulate frame over frame.</summary>
    void UpdateSkeleton(double delta)
    {
        var modifiers = ChildList.OfType<SkeletonModifier3D>().Where(m => m.Active && !m.IsQueuedForDeletion()).ToList();
        Transform3D[]? backup = null;
        if (modifiers.Count > 0)
        {
            backup = Enumerable.Range(0, _bones.Count).Select(GetBonePose).ToArray();
            foreach (var mod in modifiers)
            {
                float influence = mod.Influence;
                Transform3D[]? before = influence < 1 ? Enumerable.Range(0, _bones.Count).Select(GetBonePose).ToArray() : null;
                try { mod.ProcessModification(delta); }
                catch (Exception e) { GD.PushError(e.ToString()); }
                if (before != null)
                    for (int i = 0; i < _bones.Count && i < before.Length; i++)
                    {
                        var now = GetBonePose(i);
                        if (now != before[i]) SetBonePose(i, before[i].InterpolateWith(now, influence));
                    }
            }
        }
        foreach (var att in ChildList.OfType<BoneAttachment3D>()) att.FollowBone(this);
        if (backup != null)
            for (int i = 0; i < _bones.Count && i < backup.Length; i++) SetBonePose(i, backup[i]);
    }
}

public partial class SkeletonModifier3D : Node3D
{
    public delegate void ModificationProcessedEventHandler();
    public event ModificationProcessedEventHandler? ModificationProcessed;

    public bool Active { get; set; } = true;
    public float Influence { get; set; } = 1;

    public Skeleton3D? GetSkeleton() => GetParentOrNull<Skeleton3D>();

    /// <summary>Godot 4.4's modification callback.</summary>
    public virtual void _ProcessModification() { }

    /// <summary>Godot 4.5's modification callback; by default it runs <see cref="_ProcessModification"/>.</summary>
    public virtual void _ProcessModificationWithDelta(double delta) => _ProcessModification();

    internal void ProcessModification(double delta)
    {
        if (!Active) return;
        _ProcessModificationWithDelta(delta);
        EmitSignal(nameof(ModificationProcessed));
    }
}

public partial class BoneAttachment3D : Node3D
{
    string _boneName = "";
    int _boneIdx = -1;

    public BoneAttachment3D() { }

    public bool OverridePose { get; set; }
    public bool UseExternalSkeleton { get; set; }
    public NodePath ExternalSkeleton { get; set; } = new();

    public Skeleton3D? GetSkeleton() =>
        UseExternalSkeleton ? GetNodeOrNull<Skeleton3D>(ExternalSkeleton) : GetParentOrNull<Skeleton3D>();

    public string BoneName
    {
        get => _boneName;
        set
        {
            _boneName = value ?? "";
            if (GetSkeleton() is { } sk) BoneIdx = sk.FindBone(_boneName);
        }
    }

    public int BoneIdx
    {
        get => _boneIdx;
        set
        {
            _boneIdx = value;
            if (GetSkeleton() is not { } sk) return;
            if (value < 0 || value >= sk.GetBoneCount()) _boneIdx = -1;
            else _boneName = sk.GetBoneName(value);
        }
    }

    private protected override void OnEnterTree()
    {
        base.OnEnterTree();
        if (GetSkeleton() is { } sk && _boneName.Length > 0) _boneIdx = sk.FindBone(_boneName);
    }

    internal void FollowBone(Skeleton3D skeleton)
    {
        // Here an attachment with UseExternalSkeleton never follows a bone, and OverridePose only
        // stops it from following. In Godot, an attachment still follows the bone of its external
        // skeleton, and OverridePose makes the attachment write its own transform into the bone.
        if (OverridePose || UseExternalSkeleton || _boneIdx < 0 || _boneIdx >= skeleton.GetBoneCount()) return;
        Transform = skeleton.GetBoneGlobalPose(_boneIdx);
    }
}

/// <summary>Bind list of a skinned mesh: bone index or name and bind pose per bind.</summary>
public partial class Skin : Resource
{
    struct Bind
    {
        public int Bone;
        public StringName Name;
        public Transform3D Pose;
    }

    List<Bind> _binds = new();

    public Skin() { }

    bool Valid(int i, string what)
    {
        if (i >= 0 && i < _binds.Count) return true;
        GD.PushError($"{what}: bind index {i} out of range ({_binds.Count} binds).");
        return false;
    }

    public int GetBindCount() => _binds.Count;

    public int GetBindBone(int bindIndex) => Valid(bindIndex, "get_bind_bone") ? _binds[bindIndex].Bone : -1;

    public StringName GetBindName(int bindIndex) => Valid(bindIndex, "get_bind_name") ? _binds[bindIndex].Name : new StringName();

    public Transform3D GetBindPose(int bindIndex) => Valid(bindIndex, "get_bind_pose") ? _binds[bindIndex].Pose : Transform3D.Identity;

    public override Resource Duplicate(bool subresources = false)
    {
        var copy = (Skin)base.Duplicate(subresources);
        copy._binds = new List<Bind>(_binds);
        return copy;
    }
}
