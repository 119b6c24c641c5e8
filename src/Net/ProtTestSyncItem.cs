/*
 * Sync item for the registration verification request that reports its request name and an empty
 * description, while change-list calculation and version lookup throw NotSupportedException.
 */
using System;
using BelraTix.Model;

using BelraTix.Properties;

namespace BelraTix.Net {
	class ProtTestSyncItem : ProtSyncItem {
		public ProtTestSyncItem (SyncReqest sreq) : base (sreq)
		{

		}
		
		public override string getItemDescr (string entryid)
		{
			return "";
		}
		
		public override ChangeAction[] calculateChangeList ()
		{
			// Any caller asking this item for changes gets an exception.
			throw new NotSupportedException ();
		}
		
		public override long getVerForEntryId (string entryid)
		{
			throw new NotSupportedException ();
		}
		
		public override String getRequestName()
        {
            return Resources.request_registrationverification;
            
        }
		
	}
}
