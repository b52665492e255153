using System;
using Autodesk.Connectivity.CloudLicenseManagerHubWrapper;

// We use callback helpers to store data allocated within the callback functions passed to C++ for ClmHubAuthorize calls. This
//   data is invalidated once the functions go out of scope unless the helper is valid and prevents this invalidation without
//   requiring extra data copy.
internal class ClmHubCallbackHelper
{
    // C++ layer delegate wrapper
    public delegate void NativeCallback();

    private IntPtr m_authHandle;
    private ClmHubWrapper.ClmHubLicenseLostCallback m_userCallback;
    private NativeCallback m_nativeDelegate;

    public ClmHubCallbackHelper(IntPtr authHandle, ClmHubWrapper.ClmHubLicenseLostCallback userCallback)
    {
        m_authHandle = authHandle;
        m_userCallback = userCallback;
        // Held in a field so the delegate lives as long as this helper. If the delegate were
        // collected, native code would be left calling a dead function pointer.
        m_nativeDelegate = OnLicenseLost;
    }

    private void OnLicenseLost()
    {
        if (m_userCallback != null)
        {
            // Passes the handle captured at construction, because the native callback carries no
            // arguments.
            m_userCallback(m_authHandle);
        }

        GC.KeepAlive(this);
    }
}

// Internal wrapper utility used with licensing operations that require a callback. Provides a native callback
// for the C++ layer to invoke, wrapping a user callback in C#.
internal class ClmHubAsyncCallbackHelper
{
    // C++ layer delegate wrapper
    public delegate void NativeAsyncCallback(clmhubSTATUS status);

    private ClmHubWrapper.ClmHubAuthorizeCallback m_userCallback;
    private NativeAsyncCallback m_nativeDelegate;

    public ClmHubAsyncCallbackHelper(ClmHubWrapper.ClmHubAuthorizeCallback userCallback)
    {
        m_userCallback = userCallback;
        m_nativeDelegate = OnComplete;
    }

    private void OnComplete(clmhubSTATUS status)
    {
        if (m_userCallback != null)
        {
            // This is a plain numeric cast, so both status enums must keep matching underlying
            // values.
            m_userCallback((ClmHubStatus)status);
        }

        GC.KeepAlive(this);
    }
}
