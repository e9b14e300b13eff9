/*
 * Two avatar builders add visuals under _visual and return false when their main asset is missing.
 * One loads a worker model, shrinks it and attaches a hat to the head bone and a pole to the right
 * hand; the other shows one prop lit by a red light.
 */
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client
{
    public partial class Avatar : Node3D
    {
        private bool BuildIrmak()
        {
            // A failed model load ends the build before any scaling or props; missing props are
            // skipped without failing.
            if (!UseModel(Models.Worker("balikci_ciragi"), 1.5f, 0f))
                return false;
            if (_modelRoot != null) _modelRoot.Scale *= 0.84f;
            Node3D s = _visual.GetChildOrNull<Node3D>(0, false);
            if (s != null) {
                // When a bone is absent, a fixed rest position is used instead, so props still
                // land near head or hand height.
                Vector3 headP = (Models.BoneRestInRoot(s, "Head") ?? new Vector3(0f, 1.62f, 0f));
                Vector3 hand = (Models.BoneRestInRoot(s, "hand_r") ?? new Vector3(-0.6f, 1.0f, 0.2f));
                Node3D scp = Models.Prop("res://assets/custom/coban.glb", "kalpak", 1f);
                if (scp != null) Models.AttachToBone(s, "Head", scp,
                    new Transform3D(Basis.Identity, headP + new Vector3(0f, 0.1f, -0.01f)));
                Node3D olt = Models.Prop("res://assets/custom/m23.glb", "olta", 0.8f);
                if (olt != null) Models.AttachToBone(s, "hand_r", olt,
                    new Transform3D(PoleInHand, hand + new Vector3(0, 0f, 0.02f)));
            }
            return true;
        }

        private bool BuildIpTuzagi()
        {
            Node3D m23 = Models.Prop("res://assets/custom/m23.glb", "ip_tuzagi", 1f);
            if (m23 == null)
                return false;
            _visual.AddChild(m23);
            Height = 1.9f;
            _visual.AddChild(new OmniLight3D { LightColor = new Color("ff4a3a"), LightEnergy = 0.8f, OmniRange = 5f, Position = new Vector3(0, 1.0f, 0) });
            return true;
        }
    }
}
