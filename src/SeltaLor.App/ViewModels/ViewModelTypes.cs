/*
 * Small view-model types: enums for the editor preview mode, the batch-list filter and why a
 * library stamp is locked, plus AnchorOption, which pairs a localized label with a PreferredAnchor
 * for the anchor combo.
 */
using System.Collections.Generic;
using SeltaLor.App.Services;
using SeltaLor.Engine.Model;

namespace SeltaLor.App.ViewModels
{
    /// <summary>Editor preview: before/after comparison (the default) or the stamped page alone.</summary>
    public enum EditorViewMode
    {
        Compare,
        AfterOnly
    }

    /// <summary>Rows shown in the batch list.</summary>
    public enum BatchFilter
    {
        All,
        ToValidate
    }

    /// <summary>Why a library stamp cannot be chosen.</summary>
    public enum StampLockReason
    {
        None,
        RequiresLegalLicense
    }

    /// <summary>Label/value pair of the preferred-anchor combo.</summary>
    public sealed class AnchorOption
    {
        public string Label { get; }
        public PreferredAnchor Value { get; }
        public AnchorOption(string label, PreferredAnchor value) { Label = label; Value = value; }
        /// <summary>
        /// Builds a new array on each call and reads the labels at that moment, so a change of
        /// language shows on the next call. The array order is the order of the combo.
        /// </summary>
        public static IReadOnlyList<AnchorOption> All() => new[]
        {
            new AnchorOption(LocalizationManager.L("Opt.Pos.BottomRight"), PreferredAnchor.BottomRight),
            new AnchorOption(LocalizationManager.L("Opt.Pos.BottomCenter"), PreferredAnchor.BottomCenter),
            new AnchorOption(LocalizationManager.L("Opt.Pos.BottomLeft"), PreferredAnchor.BottomLeft),
            new AnchorOption(LocalizationManager.L("Opt.Pos.TopRight"), PreferredAnchor.TopRight),
            new AnchorOption(LocalizationManager.L("Opt.Pos.TopLeft"), PreferredAnchor.TopLeft),
            new AnchorOption(LocalizationManager.L("Opt.Pos.Center"), PreferredAnchor.Center),
            new AnchorOption(LocalizationManager.L("Opt.Pos.Indifferent"), PreferredAnchor.Indifferent),
        };
    }
}
