/*
 * Picks a certificate from the current user's personal store. It looks one up by serial when a
 * serial is given, and otherwise, or when nothing matches, lets the user choose in the system
 * selection dialog. Returns null when the store is empty, the user picks nothing, or opening the
 * store fails.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using System.Threading;
using BraleTro.Common;

/// <summary>
/// Class Thực hiện lọc chứng thư số
/// </summary>
namespace BraleTro.Certificate
{
    /// <summary>
    /// Class dùng để lọc chứng thư số
    /// </summary>
    public class CertHandle
    {
        /// <summary>
        /// Hàm lọc chứng thư số
        /// </summary>
        /// <param name="serialNumber">serial của chứng thư số</param>
        public X509Certificate2 GetCertificate(string serialNumber)
        {
            // An empty serial skips the lookup and goes straight to the picker.
            if (string.IsNullOrEmpty(serialNumber))
            {
                return LoadCertificateFromWindowsStore();
            }

            X509Store certStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            certStore.Open(OpenFlags.ReadOnly);
            // validOnly false keeps expired or untrusted certificates in the results.
            X509Certificate2Collection certCollection = certStore.Certificates.Find(X509FindType.FindBySerialNumber, serialNumber.ToLower(), false);
            certStore.Close();
            if (certCollection.Count == 0)
            {
                Utils.LOG(MethodBase.GetCurrentMethod().Name, "Filter Serial: Nothing Found");
                // With no match, the picker is shown rather than null being returned.
                return LoadCertificateFromWindowsStore();
            }
            // With several matches, the first is taken.
            return certCollection[0];
        }

        /// <summary>
        /// Nếu hàm trên không thực hiện được sẽ gọi hàm này
        /// </summary>
        public X509Certificate2 LoadCertificateFromWindowsStore()
        {
            //Hiện thị danh sách chứng thư số
            X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                // OpenExistingOnly makes Open throw a CryptographicException when the store is
                // missing; the catch below turns that into null.
                x509Store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                X509Certificate2Collection x509Certificate2Collection = x509Store.Certificates;
                if (x509Certificate2Collection.Count > 0)
                {
                    Process process = Process.GetCurrentProcess();

                    // SelectFromCollection blocks this thread, so the window is raised from
                    // another thread half a second later, once the dialog is up.
                    Thread thread = new Thread(() =>
                    {
                        Thread.CurrentThread.IsBackground = true;
                        Thread.Sleep(500);
                        ProcessManager.SetProcessAlwaysTop(process);
                    });
                    thread.Start();
                    X509Certificate2Collection x509Certificate2Stores = X509Certificate2UI.SelectFromCollection(x509Certificate2Collection, "Danh sách chứng thư số", "Chọn chứng thư số của bạn", X509SelectionFlag.SingleSelection);
                    // SingleSelection yields at most one certificate; a cancel yields none, giving
                    // null.
                    if (x509Certificate2Stores.Count == 1)
                    {
                        return x509Certificate2Stores[0];
                    }
                    return null;
                }
                return null;
            }
            catch (CryptographicException ex)
            {
                Utils.LOG("LoadCertificateFromWindowsStore", ex.Message);
            }
            finally
            {
                // Runs on every path, including the returns inside the try, so the store is always
                // closed.
                x509Store.Close();
            }
            return null;
        }
    }
}
