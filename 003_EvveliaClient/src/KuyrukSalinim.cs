using Godot;
using System;
using System.Collections.Generic;

namespace Evvelia.Client;

/// <summary>
/// Kuyruk kadim bir unsur — bacağa kıyasla yavaş, temkinli adımlar. Kuyruk
/// gövdenin ardından silinir: dönüşte taban öbür yana savrulur, uç gecikip
/// sonra asılır. Aynı taraftaki ayakla kilitli sallanmıyor, bilerek: arka
/// bacak hızını sinüsten değil hızdan alıyor, bu da adım temposunu bilmiyor.
///
/// Salınım tarafı hızın yanal bileşeninden. Düz gidince pembe koştuğu
/// gibi bir etki olsa maske tadını kaybediyordu; bu olmuyor.
///
/// Yaydaki omurga tabanı sabitti, unsur havada kalıyordu — yer basması
/// salınım sönümüyle, dik iniş dönüş hızıyla çalışıyor.
/// </summary>
public partial class KuyrukSalinim : SkeletonModifier3D
{
    static readonly string[] Bones = { "Tail1", "Tail2", "Tail3", "Tail4" };

    int[] _bones = Array.Empty<int>();
    Node3D _body;

    Vector3 _lastPos;
    float _lastYaw;

    float _speed;     // gövdeyle taşınan yüzey hızı, çok düzleştirilmiş (m/s)
    float _yawRate;   // dönüş hızı (rad/s)

    float _swing;     // düzleştirilmiş yanal kaçıklık (rad, + sol)
    float _swingV;
    float _lift;      // dikey kaçıklık (rad, + arkaya kalkık)
    float _t;
    bool _primed;     // ilk karede sıçrama olmasın

    /// <summary>
    /// Missing bone names are skipped, so indices into _bones follow the order of the bones that
    /// were found. Returns null when none exist.
    /// </summary>
    public static KuyrukSalinim Attach(Skeleton3D skel, Node3D body)
    {
        var bones = new List<int>();
        foreach (var name in Bones)
        {
            int i = skel.FindBone(name);
            if (i >= 0) bones.Add(i);
        }
        if (bones.Count == 0) return null;

        var m = new KuyrukSalinim
        {
            Name = "KuyrukSalinim",
            _bones = bones.ToArray(),
            _body = body,
        };
        skel.AddChild(m);
        return m;
    }

    public override void _ProcessModificationWithDelta(double delta)
    {
        float dt = (float)delta;
        if (dt <= 0f) return;
        var skel = GetSkeleton();
        if (skel == null) return;

        // Eylesiz hız gıcırdıyordu; buradaki değer doğrudan bacakları sürüyor.
        Vector3 pos = _body.GlobalPosition;
        float yaw = _body.GlobalRotation.Y;

        // On the first frame the last position equals the current one, so speed and turn rate
        // start at zero.
        if (!_primed) { _lastPos = pos; _lastYaw = yaw; _primed = true; }
        float speed = new Vector2(pos.X - _lastPos.X, pos.Z - _lastPos.Z).Length() / dt;
        // AngleDifference takes the short way around, so crossing ±π does not produce a full-turn
        // spike.
        float yawRate = Mathf.AngleDifference(_lastYaw, yaw) / dt;
        _lastPos = pos; _lastYaw = yaw;

        // Işınlanma gibi uçlar bacağı kırmıyor ama burası epey çalkantı yapıyordu.
        if (speed > 40f) speed = 0f;

        // Frame-rate independent smoothing. At 60 fps, k≈0.095; at 30 fps, k≈0.18.
        float k = 1f - Mathf.Exp(-dt * 6f);
        _speed = Mathf.Lerp(_speed, speed, k);
        _yawRate = Mathf.Lerp(_yawRate, yawRate, k);

        // Uzaktaki koşucular için çalıştırmak, onlarca iskelet modifier'ı
        // ekranda küçük bir pırpır için her kare iterdi. 40 birim taneciğin
        // okunmasına yetiyor, fark edilir uzaklığındaysa zaten görülmüyor.
        var cam = GetViewport()?.GetCamera3D();
        // Distant bodies return after the smoothing, so speed stays current, but the phase and
        // spring freeze until they are back in range.
        if (cam != null && cam.GlobalPosition.DistanceSquaredTo(pos) > 40f * 40f)
            return;

        _t += dt;

        // Salınım durağanlaşıyordu; sönüm kuyruğun kütlesi kadar hareket
        // ölçekleniyor — bu geometri sekiz birimlik bir bıyık.
        float targetSwing = Mathf.Clamp(-_yawRate * 0.22f, -0.6f, 0.6f);
        // Damped spring with stiffness 40 and damping 7, a damping ratio of about 0.55, so it
        // overshoots slightly before settling.
        _swingV += ((targetSwing - _swing) * 40f - _swingV * 7f) * dt;
        _swing += _swingV * dt;

        // Kaldırma ivmeye değil, koşuya bağlı — yürürken de kuyruk sallanıyordu.
        // Yalnızca hızlanmada hafifçe daha kalkık; bu da basmanın parçası.
        float run = Mathf.Clamp((_speed - 3f) / 5f, 0f, 1f);
        _lift = Mathf.Lerp(_lift, 0.5f * run + 0.12f * Mathf.Clamp(_speed / 3f, 0f, 1f), k);

        // Koşuda kalça ileri atıyordu, olduğu yerde dönüyordu.
        float fade = 1f - Mathf.Clamp(_speed / 1.5f, 0f, 1f);

        Vector3 axUp = Vector3.Up;     // yatay salınım
        Vector3 axRight = Vector3.Right; // dikey kalkma

        for (int i = 0; i < _bones.Length; i++)
        {
            int bone = _bones[i];
            // Yaylanma: her segment kendinden öncekinin gerisinde kalır.
            float phase = (i + 1f) / _bones.Length;
            float wig = Mathf.Sin(_t * (fade > 0.5f ? 1.6f : 5.5f) - i * 0.7f);
            float swing = (_swing + wig * (0.16f * fade + 0.06f * (1f - fade))) * (0.4f + 0.6f * phase);
            float lift = (_lift + wig * 0.06f * run) * (0.5f + 0.5f * phase) / _bones.Length * 1.6f;

            // Çocuğu döndürmek: mevcut pozu ebeveynin uzayına çevir, modelin
            // eksenlerinde tork uygula, geri getir. Segmentler birbirine değil
            // ebeveyne göre döndüğü için kuyruk eğri kalmaya devam eder; eğer
            // çocuklar da dönseydi her biri öncekini telafi edip düz uzardı.
            int parent = skel.GetBoneParent(bone);
            Quaternion pParent = parent >= 0
                ? skel.GetBoneGlobalPose(parent).Basis.GetRotationQuaternion()
                : Quaternion.Identity;

            // Bükülmeler toplamda belli bir kemer çizsin. Yanallık yaya bakar:
            // omurga boyunca dağıtınca daireyi oluşturuyordu.
            var qYaw = new Quaternion(axUp, swing / _bones.Length * 1.8f);
            var qLift = new Quaternion(axRight, lift);

            Quaternion current = skel.GetBonePoseRotation(bone);
            // Conjugating by the parent rotation applies the world-axis turn in the parent's
            // frame; normalizing keeps float drift out of the quaternion.
            skel.SetBonePoseRotation(bone, (pParent.Inverse() * qYaw * qLift * pParent * current).Normalized());
        }
    }
}
