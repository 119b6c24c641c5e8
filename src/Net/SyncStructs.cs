using System;
using System.Net.Sockets;
using BelraTix.Model;
using BelraTix.Outl;
using log4net;
using BelraTix.Utils;
using System.Security;

namespace BelraTix.Net {
	public struct ChangeAction {
		public const int ACTION_UPDATE = 1;
		public const int ACTION_GET = 2;
		public const int ACTION_PUT = 3;
		public const int ACTION_DELETELOCAL = 4;

		public long id;
		public string fid;
		/// <summary>
		/// One of the codes above.
		/// </summary>
		public int action;
		public ChangeAction(long id, string fid, int action) {
			this.id = id;
			this.fid = fid;
			this.action = action;
		}
	}
	
	public struct FileChangeAction {
		public const int ADDED = 0;
		public const int CHANGED = 1;
		public const int DELETED = 2;
		public const int CHANGEDTIME = 3;
		public const int SENT = 4;
		public const int REMOVED = 5;

		public string path;
		/// <summary>
		/// Added(0), Changed(1), Deleted(2) or ChangedTime(3) on the PC, done by the phone;
		/// Sent(4, new or changed on the phone) or Removed(5, deleted on the phone), done by the PC
		/// </summary>
		public int action;
		public string md5;
		public int directorypc;
		public string timepc;
		public long sizepc;
		
		public FileChangeAction(string path, int action, string md5, int directorypc, string timepc, long sizepc) {
			this.path = path;
			this.action = action;
			this.md5 = md5 == null ? "" : md5;
			this.directorypc = directorypc;
			this.timepc = timepc;
			this.sizepc = sizepc;
		}
	}
	
	public struct FileItem {
		public string path;
		public int iswritable;
		public string time;
		public int directory;
		public long sizepc;
		
		public bool IsWritable() {
			return iswritable == 1;
		}
		
		public bool IsDirectory() {
			return directory == 1;
		}
		
		public override string ToString() {
			return path + " writable:" + iswritable + " time:"+time + " directory:"+directory;
		}
		
		public long TimeAsLong() {
			DateTime dt = DateTime.Parse(time);
			return dt.ToUniversalTime().Ticks;
		}

		public void setIsWritable(int iswritable) {
			this.iswritable = iswritable;
		}
	}

}
