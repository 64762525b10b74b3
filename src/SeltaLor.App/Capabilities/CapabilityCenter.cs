/*
 * Answers three questions about each gated capability: whether the machine has it, whether the
 * user switched it on, and whether it is active, which needs both. Presence comes only from a
 * read-only snapshot, and only OfficeDocuments can ever be present. ReconcileForStartup sends
 * presence for every enum value, together with the current state, to CapabilityReconciler and
 * swaps in the merged state it returns. Records whose key names no enum value are dropped at that
 * point. SetEnabled then edits that state in place.
 */
using System.Collections.Generic;
using System.Linq;

namespace SeltaLor.App.Capabilities
{
    /// <summary>
    /// 机器可用性中心（定位 + 启动对账）。
    ///
    /// 两条相互独立的维度：
    ///  • IsPresent（一般「有没有」，资格）= 机器上是否装了 Office（本机探测）。这是出现/隐藏的闸。
    ///  • 用户裁剪（IsEnabled）= 用户写入的意图；持久化，未记录视为开。
    ///
    /// - IsActive = IsPresent && IsEnabled（功能实际生效 = 闸 && 裁剪）。
    /// - 资格取自构造时传入的环境快照（只读）。
    /// </summary>
    public sealed class CapabilityCenter
    {
        private readonly EnvironmentSnapshot _env;
        /// <summary>
        /// Replaced wholesale by ReconcileForStartup, so a State reference taken earlier keeps
        /// pointing at the pre-reconcile object.
        /// </summary>
        private CapabilitiesState _state;

        public CapabilityCenter(EnvironmentSnapshot env, CapabilitiesState state)
        {
            // 传 null 时兜底，避免下游解引用。
            _env = env ?? EnvironmentDetector.Synthetic(WindowsGeneration.Unknown, null, OfficeCapabilities.None, false);
            _state = state ?? new CapabilitiesState();
        }

        public EnvironmentSnapshot Environment { get { return _env; } }
        public CapabilitiesState State { get { return _state; } }

        /// <summary>是否「有」该能力（一般维度，机器本身具备）。当前仅 OfficeDocuments 有非平凡探测。</summary>
        public bool IsPresent(GatedCapability c)
        {
            if (c == GatedCapability.OfficeDocuments) return _env.Office.Any;
            return false;
        }

        /// <summary>用户是否「裁用/开启」该能力（意图，持久化）。未记录视为默认开。</summary>
        public bool IsEnabled(GatedCapability c)
        {
            var r = _state.Find(c);
            // A missing record counts as enabled, the same as CapabilityRecord's default, so an
            // empty state leaves every present capability active.
            return r == null ? true : r.Enabled;
        }

        /// <summary>功能是否实际生效 = 闸 && 裁剪。</summary>
        public bool IsActive(GatedCapability c)
        {
            // Example: Office is found but the user turned it off, so this gives true && false,
            // which is inactive.
            return IsPresent(c) && IsEnabled(c);
        }

        /// <summary>Office 引擎功能是否实际生效（IsPresent && IsEnabled）。</summary>
        public bool IsOfficeActive { get { return IsActive(GatedCapability.OfficeDocuments); } }

        /// <summary>
        /// 启动对账：与已保存状态合并，返回本次应升起提问的能力（见 CapabilityReconciler）。
        /// <para>
        /// 对账后 State 指向合并结果；调用方应先据返回列表提问，再保存 State，提问才不会丢失。
        /// 仅“漂入”且未决的能力触发提问。
        /// </para>
        /// </summary>
        public List<GatedCapability> ReconcileForStartup()
        {
            var present = new Dictionary<GatedCapability, bool>();
            foreach (GatedCapability c in System.Enum.GetValues(typeof(GatedCapability)))
                present[c] = IsPresent(c);
            var r = CapabilityReconciler.Reconcile(present, _state);
            _state = r.State;
            return r.ToPropose;
        }

        /// <summary>设用户裁剪（IsEnabled），记录意图（已决）。</summary>
        public void SetEnabled(GatedCapability c, bool enabled)
        {
            var key = c.ToString();
            var rec = _state.Find(c);
            if (rec == null)
            {
                // WasPresent is set from current detection, so the reconciler compares against it
                // on the next startup.
                rec = new CapabilityRecord { Key = key, WasPresent = IsPresent(c) };
                _state.Items.Add(rec);
            }
            rec.Enabled = enabled;
            // The reconciler copies Decided forward and only proposes undecided capabilities, so
            // this one is never asked about again.
            rec.Decided = true;
        }
    }

    /// <summary>单项能力的持久化记录。WasPresent = 上次启动探测到（一般维度资格）；Enabled = 用户裁剪意图。</summary>
    public sealed class CapabilityRecord
    {
        public string Key { get; set; } = "";
        public bool WasPresent { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>用户是否已决过（防重复问）。</summary>
        public bool Decided { get; set; }
        public CapabilityRecord Clone()
        {
            return new CapabilityRecord { Key = Key, WasPresent = WasPresent, Enabled = Enabled, Decided = Decided };
        }
    }

    /// <summary>已知全部能力的持久化容器。</summary>
    public sealed class CapabilitiesState
    {
        public List<CapabilityRecord> Items { get; set; } = new List<CapabilityRecord>();

        public CapabilityRecord Find(GatedCapability c)
        {
            var key = c.ToString();
            var items = Items;
            if (items == null) return null;
            // Matching is by enum name, and the first match wins among duplicates; a null list or
            // null entries give null instead of throwing.
            return items.FirstOrDefault(r => r != null && r.Key == key);
        }

        public CapabilitiesState Clone()
        {
            return new CapabilitiesState
            {
                Items = (Items ?? new List<CapabilityRecord>()).Where(r => r != null).Select(r => r.Clone()).ToList()
            };
        }
    }
}
