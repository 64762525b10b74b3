using System.Collections.Generic;

namespace SeltaLor.App.Capabilities
{
    /// <summary>
    /// 启动对账结果（纯结果，无 UI 无副作用）。
    /// <para>
    /// 输入：present（本次启动探测出的一般资格）+ previous（上次保存的意图，可 null）。
    /// 输出：合并后的新 State + ToPropose（本次「漂入」、用户尚未决过的候选）。
    /// </para>
    /// <para>
    /// ★ Enabled 这条意图从不被探测结果改写——除首次定默认外。
    ///   探测瞬时翻 0 不会把用户持久化的意图清掉。（WasPresent 是最近观察到的一般维度资格。）
    /// ★ Decided 仅首次记录时依本次探测确定；此后沿用上次记录，已决项不再提问。
    /// </para>
    /// </summary>
    public sealed class CapabilityReconcileResult
    {
        public CapabilitiesState State { get; set; } = new CapabilitiesState();
        public List<GatedCapability> ToPropose { get; set; } = new List<GatedCapability>();
    }

    /// <summary>启动对账：把本次探测到的资格与上次保存的意图合并。</summary>
    public static class CapabilityReconciler
    {
        /// <summary>对账。previous 可为 null（首启）。返回合并后的 State + 本次该升起的提问候选。</summary>
        public static CapabilityReconcileResult Reconcile(
            IReadOnlyDictionary<GatedCapability, bool> present,
            CapabilitiesState previous)
        {
            // A null present map returns an empty State. A caller that assigns it would drop every
            // saved record.
            var result = new CapabilityReconcileResult();
            if (present == null) return result;
            foreach (var kv in present)
            {
                var c = kv.Key;
                var nowPresent = kv.Value;
                var prev = previous?.Find(c);

                // A fresh record is built for each capability, so previous is never mutated and
                // keys absent from present are not carried over.
                var rec = new CapabilityRecord { Key = c.ToString(), WasPresent = nowPresent };

                if (prev == null)
                {
                    // 首次记录：Enabled 默认 true（可用功能/能力开关默认全开）。Decided 初始 = 当前探测结果。
                    // WasPresent 如实记录。
                    rec.Enabled = true;
                    // Present at first sight counts as already decided, so it is never asked
                    // about. Absent at first sight stays undecided, and a later appearance raises
                    // the question.
                    rec.Decided = nowPresent;
                }
                else
                {
                    // Enabled（用户意图）与 WasPresent 解耦——探测瞬时翻转不能清用户意图。
                    rec.Enabled = prev.Enabled;

                    // Decided 沿用上次记录；已决项不再升起提问。
                    rec.Decided = prev.Decided;
                    // 漂入 = 上次未探到 && 本次探到，且尚未决过 → 升起提问。
                    bool newlyPresent = nowPresent && !prev.WasPresent;
                    // Example: prev WasPresent=false, Decided=false, now present, so propose. The
                    // record keeps Decided=false until SetEnabled is called, which means the
                    // question repeats only if the capability leaves and comes back.
                    if (newlyPresent && !prev.Decided)
                        result.ToPropose.Add(c);
                }

                result.State.Items.Add(rec);
            }
            return result;
        }
    }
}
