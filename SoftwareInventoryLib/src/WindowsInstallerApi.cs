/*
 * Wraps three msi.dll enumeration and path queries so that callers receive strings instead of
 * StringBuilder buffers. Each public method allocates its buffers and calls the private import of
 * the same name. If the native call reports that a buffer was too small, the method allocates one
 * of the reported length plus one and calls once more with the same arguments. The out strings are
 * filled from whatever the buffers hold, and the result of the last native call is returned
 * unchanged for the caller to check.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// The Windows Installer calls of msi.dll that the installer scan makes. A SID buffer too
    /// small for the answer is grown and the call made again.
    /// </summary>
    public class WindowsInstallerApi : IWindowsInstallerApi
    {
        // A product or component code: a braced GUID and its terminating null.
        private const int GuidLength = 39;

        /// <summary>
        /// The Unicode charset binds the wide-character entry points, and these private imports are
        /// told apart from the public wrappers of the same name by their StringBuilder parameters.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern MsiError MsiEnumComponentsEx(string szUserSid, MSIINSTALLCONTEXT dwContext, uint dwIndex, StringBuilder szInstalledComponentCode,
            out MSIINSTALLCONTEXT pdwInstalledContext, StringBuilder szSid, ref uint pcchSid);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern MsiError MsiEnumClientsEx(string szComponent, string szUserSid, MSIINSTALLCONTEXT dwContext, uint dwProductIndex, StringBuilder szProductBuf,
            out MSIINSTALLCONTEXT pdwInstalledContext, StringBuilder szSid, ref uint pcchSid);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern INSTALLSTATE MsiGetComponentPathEx(string szProductCode, string szComponentCode, string szUserSid, MSIINSTALLCONTEXT dwContext,
            StringBuilder lpOutPathBuffer, ref uint pcchOutPathBuffer);

        // INSTALLSTATE_MOREDATA: the path buffer was too small.
        private const INSTALLSTATE InstallStateMoreData = (INSTALLSTATE)(-3);

        public MsiError MsiEnumComponentsEx(string userSid, MSIINSTALLCONTEXT context, uint index, out string componentCode, out MSIINSTALLCONTEXT installedContext, out string sid)
        {
            var component = new StringBuilder(GuidLength);
            var sidBuffer = new StringBuilder(256);
            uint sidLength = (uint)sidBuffer.Capacity;
            // pcchSid goes in as the buffer capacity and comes back as the SID length. For
            // example, a 300-character SID gives ERROR_MORE_DATA with sidLength set to 300, and
            // the retry uses a 301-character buffer so the terminating null fits.
            var result = MsiEnumComponentsEx(userSid, context, index, component, out installedContext, sidBuffer, ref sidLength);
            if (result == MsiError.ERROR_MORE_DATA)
            {
                sidBuffer = new StringBuilder((int)++sidLength);
                result = MsiEnumComponentsEx(userSid, context, index, component, out installedContext, sidBuffer, ref sidLength);
            }
            // The code buffer is never regrown, because it is sized for the braced GUID that a
            // component or product code always is.
            componentCode = component.ToString();
            sid = sidBuffer.ToString();
            return result;
        }

        public MsiError MsiEnumClientsEx(string componentCode, string userSid, MSIINSTALLCONTEXT context, uint productIndex, out string productCode, out MSIINSTALLCONTEXT installedContext, out string sid)
        {
            var product = new StringBuilder(GuidLength);
            var sidBuffer = new StringBuilder(256);
            uint sidLength = (uint)sidBuffer.Capacity;
            var result = MsiEnumClientsEx(componentCode, userSid, context, productIndex, product, out installedContext, sidBuffer, ref sidLength);
            if (result == MsiError.ERROR_MORE_DATA)
            {
                sidBuffer = new StringBuilder((int)++sidLength);
                result = MsiEnumClientsEx(componentCode, userSid, context, productIndex, product, out installedContext, sidBuffer, ref sidLength);
            }
            productCode = product.ToString();
            sid = sidBuffer.ToString();
            return result;
        }

        public INSTALLSTATE MsiGetComponentPathEx(string productCode, string componentCode, string userSid, MSIINSTALLCONTEXT context, out string path)
        {
            // 260 characters is MAX_PATH, and a longer path goes through the retry below.
            var pathBuffer = new StringBuilder(260);
            uint pathLength = (uint)pathBuffer.Capacity;
            var state = MsiGetComponentPathEx(productCode, componentCode, userSid, context, pathBuffer, ref pathLength);
            // This call signals a short buffer through its INSTALLSTATE return rather than through
            // an MsiError, which is why it needs the separate constant.
            if (state == InstallStateMoreData)
            {
                pathBuffer = new StringBuilder((int)++pathLength);
                state = MsiGetComponentPathEx(productCode, componentCode, userSid, context, pathBuffer, ref pathLength);
            }
            // The path is handed back whatever the state is, so callers must check the returned
            // INSTALLSTATE before using it.
            path = pathBuffer.ToString();
            return state;
        }
    }
}
