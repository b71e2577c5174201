/*
 * Shared helpers for the COM client: reading a numeric field from a dynamic record, formatting
 * error text, releasing a wrapped COM instance, and marking the client disposed once.
 */
using System;
using System.Runtime.InteropServices;
using PrivaTor.Integrations.V6;

namespace PrivaTor
{
    public partial class V6ComClient : IV6Client, IDisposable
    {
        #region General

        private static double Dbl(dynamic q, string name)
        {
            var value = q.Fields[name];
            return value == null ? 0 : Convert.ToDouble(value);
        }

        private static string Describe(Exception ex)
        {
            if (ex is COMException comEx)
            {
                // X8 pads the HRESULT to eight hex digits.
                return $"(HRESULT={comEx.HResult:X8}) {comEx.Message}";
            }
            return ex.Message;
        }

        private static void SafeRelease<T>(ComObject<T> obj)
        {
            if (obj is null) return;
            // Any failure during release is swallowed.
            try
            {
                Marshal.ReleaseComObject(obj.Instance);
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            // Later calls return at once.
            if (_disposed) return;
            _disposed = true;
            GC.SuppressFinalize(this);
        }
        
        #endregion
    }
}
