using System.Collections.Generic;
using System;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Devices;

    public static partial class ScanTargets
{
	    /// <summary>
	    /// Several opened pieces closed together, in the order given, each on its own; a piece that fails to close is logged rather than stopping the rest.
	    /// </summary>
	    private sealed class OwnedReaders : IDisposable
	    {
	        /// <summary>
	        /// The list is used as given, not copied, so its owner must not change it after passing
	        /// it here.
	        /// </summary>
	        private List<IDisposable> handles;
	        public OwnedReaders(List<IDisposable> handles)
	        {
	            this.handles = handles;
	        }

	        public void Dispose()
	        {
	            // Each handle is closed in turn; one that throws is logged and the rest are still
	            // closed.
	            foreach (var handle in handles)
	            {
	                try
	                {
	                    handle.Dispose();
	                }
	                catch (Exception ex)
	                {
	                    AuditLog.Debug("raid", "A member handle did not close cleanly: " + ex.Message);
	                }
	            }
	        }
	    }
}
