using ValdaTec.Localization;

namespace ValdaTec.Capture;

/// <summary>Why a screenshot of the simulator window could not be taken or kept.</summary>
internal enum CaptureError
{
    CaptureFailed,
    Ambiguous,
    Unsupported,
    ProtectedOrUnavailable,
    SaveFailed,
}

/// <summary>A failed capture; its message is the pilot-facing photos.* text for the error.</summary>
internal sealed class CaptureException(CaptureError error) : Exception(Loc.T(error switch
{
    CaptureError.Ambiguous => "photos.ambiguous",
    CaptureError.Unsupported => "photos.unsupported",
    CaptureError.ProtectedOrUnavailable => "photos.protected",
    CaptureError.SaveFailed => "photos.saveFailed",
    _ => "photos.captureFailed",
}));
