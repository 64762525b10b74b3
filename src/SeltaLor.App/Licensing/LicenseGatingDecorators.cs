using System;
using System.Collections.Generic;
using System.IO;
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Processing;

namespace SeltaLor.App.Licensing
{
    /// <summary>
    /// Image codec that refuses to encode while the licence gate denies writing. Decoding stays
    /// open, so previews and thumbnails still render.
    /// </summary>
    public sealed class LicenseGatingImageCodec : IImageCodec
    {
        private readonly IImageCodec _inner;
        private readonly ILicenseGate _gate;

        public LicenseGatingImageCodec(IImageCodec inner, ILicenseGate gate)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        }

        public string CodecName => _inner.CodecName;

        public PageRaster Decode(string path) => _inner.Decode(path);

        public PageRaster Decode(Stream input) => _inner.Decode(input);

        public void Encode(PageRaster raster, string path)
        {
            LicenseWriteGuard.Enforce(_gate);
            _inner.Encode(raster, path);
        }

        public void Encode(PageRaster raster, Stream output, OutputImageFormat format)
        {
            LicenseWriteGuard.Enforce(_gate);
            _inner.Encode(raster, output, format);
        }
    }

    /// <summary>PDF composer that refuses to compose while the licence gate denies writing.</summary>
    public sealed class LicenseGatingPdfComposer : IPdfComposer
    {
        private readonly IPdfComposer _inner;
        private readonly ILicenseGate _gate;

        public LicenseGatingPdfComposer(IPdfComposer inner, ILicenseGate gate)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        }

        public void Compose(string pdfPath, IReadOnlyList<string> pageImagePaths)
        {
            LicenseWriteGuard.Enforce(_gate);
            _inner.Compose(pdfPath, pageImagePaths);
        }
    }

    /// <summary>
    /// The decorators cannot see a write's entitlement needs (the callers check those first), so
    /// they ask the gate for a plain write.
    /// </summary>
    internal static class LicenseWriteGuard
    {
        public static void Enforce(ILicenseGate gate)
        {
            var auth = gate.AuthorizeWrite(WriteRequirements.None);
            if (auth == null || !auth.Granted)
                throw new LicenseWriteDeniedException(auth?.DenyReasonKey ?? "Lic.Gate.Denied");
        }
    }
}
