using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SeltaLor.App.Mvvm;
using SeltaLor.App.Services;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.Processing;

namespace SeltaLor.App.ViewModels
{
    /// <summary>
    /// A document page in the bottom queue. Green once its stamp is placed or validated, orange while manual work
    /// remains, red for a failed or unplaced page.
    /// </summary>
    public sealed class BatchRowViewModel : ObservableObject
    {
        private readonly string _error;
        private readonly Action<BatchRowViewModel> _onThumbnailNeeded;
        private bool _thumbRequested;
        private bool _done;
        private string _outputName;
        private bool _collisionRenamed;
        private string _assembledInto;

        public string SourcePath { get; }
        public int PageIndex { get; }
        public int PageCount { get; }
        public PlacementStatus Status { get; }
        public double AppliedScale { get; }
        public double OverlapFraction { get; }
        public bool IsFailed { get; }
        public PageRoute Route { get; }

        public BatchRowViewModel(string sourcePath, int pageIndex, int pageCount, PlacementStatus status,
            double appliedScale, double overlapFraction, string outputName, bool collisionRenamed, bool isFailed, string error,
            PageRoute route = default(PageRoute), Action<BatchRowViewModel> onThumbnailNeeded = null)
        {
            SourcePath = sourcePath;
            PageIndex = pageIndex;
            PageCount = pageCount;
            Status = status;
            AppliedScale = appliedScale;
            OverlapFraction = overlapFraction;
            _outputName = outputName;
            _collisionRenamed = collisionRenamed;
            IsFailed = isFailed;
            _error = error;
            Route = route;
            _onThumbnailNeeded = onThumbnailNeeded;
            _done = !isFailed && (status == PlacementStatus.PlacedFullSize || status == PlacementStatus.PlacedReducedSize || status == PlacementStatus.PlacedOverprint);
        }

        /// <summary>Full path of the stamped file this row produced, or <c>null</c> while the page is still pending.</summary>
        public string OutputFullPath { get; set; }

        /// <summary>Source raster of the page — requested lazily the first time it is read, so a large batch doesn't decode
        /// every page up front. <c>null</c> until it has been supplied.</summary>
        private BitmapSource _thumbnail;
        public BitmapSource Thumbnail
        {
            get
            {
                if (_thumbnail == null && !_thumbRequested && !IsFailed)
                {
                    _thumbRequested = true;
                    _onThumbnailNeeded?.Invoke(this);
                }
                return _thumbnail;
            }
            set => SetProperty(ref _thumbnail, value);
        }

        private bool _isCurrent;
        /// <summary>The page being dealt with right now.</summary>
        public bool IsCurrent { get => _isCurrent; set => SetProperty(ref _isCurrent, value); }

        public string FileName => PageCount <= 1
            ? System.IO.Path.GetFileName(SourcePath)
            : System.IO.Path.GetFileName(SourcePath) + "  ·  " + LocalizationManager.F("Row.PageLabel", PageIndex + 1, PageCount);

        public bool IsAssembled => _assembledInto != null;

        /// <summary>True when the page still requires manual placement or review.</summary>
        public bool NeedsAction => !IsFailed && (Status == PlacementStatus.ManualPlacementRequired || Status == PlacementStatus.PlacedLeastDense);

        /// <summary>Shown in the list only while a review row still needs a look.</summary>
        public bool ShowAction => NeedsAction && !Done;

        public bool Done
        {
            get => _done;
            private set
            {
                if (SetProperty(ref _done, value))
                {
                    OnPropertyChanged(nameof(ShowAction));
                    OnPropertyChanged(nameof(StatusText));
                    OnPropertyChanged(nameof(StatusBrush));
                    OnPropertyChanged(nameof(Detail));
                }
            }
        }

        public void MarkValidated(string outputName, string fullPath, bool collisionRenamed)
        {
            _outputName = outputName;
            OutputFullPath = fullPath;
            _collisionRenamed = collisionRenamed;
            Done = true;
        }

        /// <summary>Recompute the status/detail strings against the current UI culture (a mid-session language switch —
        /// these are computed, not bound, so the property-changed broadcast alone wouldn't retranslate them). Raises
        /// FileName too: the page suffix is translated.</summary>
        public void RefreshLocalization()
        {
            OnPropertyChanged(nameof(FileName));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(Detail));
        }

        public void MarkAssembled(string pdfName)
        {
            _assembledInto = pdfName;
            OnPropertyChanged(nameof(Detail));
            OnPropertyChanged(nameof(IsAssembled));
        }

        public string StatusText
        {
            get
            {
                if (IsFailed) return LocalizationManager.L("Row.Failed");
                switch (Status)
                {
                    case PlacementStatus.PlacedFullSize: return LocalizationManager.L("Row.Placed");
                    case PlacementStatus.PlacedReducedSize: return LocalizationManager.L("Row.Reduced");
                    case PlacementStatus.PlacedOverprint: return LocalizationManager.L("Row.Overprint");
                    case PlacementStatus.PlacedLeastDense: return Done ? LocalizationManager.L("Row.Validated") : LocalizationManager.L("Row.ToValidate");
                    default: return Done ? LocalizationManager.L("Row.Validated") : LocalizationManager.L("Row.ToPlace");
                }
            }
        }

        /// <summary>Secondary line — where the stamp ended up plus any informational note, or the failure reason.</summary>
        public string Detail
        {
            get
            {
                if (IsFailed) return _error ?? LocalizationManager.L("Row.Fail");
                if (_assembledInto != null) return LocalizationManager.F("Row.AssembledIn", _assembledInto);
                // A validated row reports what it did: its written output name.
                if (Done && _outputName != null)
                    return (_collisionRenamed ? LocalizationManager.F("Row.Renamed", _outputName) : LocalizationManager.F("Row.Written", _outputName));
                switch (Status)
                {
                    case PlacementStatus.PlacedReducedSize: return LocalizationManager.F("Row.ReducedTo", (AppliedScale * 100.0).ToString("0"));
                    case PlacementStatus.PlacedLeastDense: return LocalizationManager.L("Row.Overlap");
                    case PlacementStatus.ManualPlacementRequired: return LocalizationManager.L("Row.ManualReason");
                    default: return "";
                }
            }
        }

        public Brush StatusBrush
        {
            get
            {
                if (IsFailed) return Res("StatusDangerInk");
                switch (Status)
                {
                    case PlacementStatus.PlacedFullSize:
                    case PlacementStatus.PlacedReducedSize:
                        return Res("StatusSuccessInk");
                    case PlacementStatus.PlacedLeastDense:
                        return Done ? Res("StatusSuccessInk") : Res("StatusWarningInk");
                    default:
                        return Done ? Res("StatusSuccessInk") : Res("StatusDangerInk");
                }
            }
        }

        private static Brush Res(string key) => (Brush)System.Windows.Application.Current?.Resources[key] ?? Brushes.Gray;
    }

    /// <summary>A readiness line (title + status + optional message and toggle) on the settings surface.</summary>
    public sealed class CapabilityRowViewModel : ObservableObject
    {
        private readonly Action<bool> _onToggle;

        public CapabilityRowViewModel(string title, bool available, string statusText, string message,
            bool showToggle, bool enabled, Action<bool> onToggle, bool showPresence = true)
        {
            Title = title;
            IsAvailable = available;
            StatusText = statusText;
            Message = message;
            ShowToggle = showToggle;
            ShowPresence = showPresence;
            _isEnabled = enabled;
            _onToggle = onToggle;
        }

        /// <summary>Feature name.</summary>
        public string Title { get; }
        /// <summary>Whether the feature is available.</summary>
        public bool IsAvailable { get; }
        /// <summary>Whether the availability indicator is shown.</summary>
        public bool ShowPresence { get; }
        public string StatusText { get; }
        public string Message { get; }
        public bool HasMessage => !string.IsNullOrEmpty(Message);
        public bool ShowToggle { get; }
        private bool _isEnabled;
        public bool IsEnabled
        {
            get => _isEnabled;
            set { if (SetProperty(ref _isEnabled, value)) _onToggle?.Invoke(value); }
        }
    }
}
