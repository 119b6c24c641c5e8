using System;

namespace BelraTix.Net
{
    // Placeholder until the file sync issue lands.
    class ProtFileSyncItem : ProtSyncItem
    {
        public ProtFileSyncItem(SyncReqest sreq) : base(sreq)
        {
        }

        public int Port { get { return -1; } }

        public bool UseSSL { set { } }

        public void insertFileItems(FileItem[] items) { }

        public void setDirEntries(DirEntry[] entries) { }

        public FileChangeAction[] getFileChangeSubList(int from, int to)
        {
            throw new NotSupportedException();
        }

        public override ChangeAction[] calculateChangeList()
        {
            throw new NotSupportedException();
        }

        public override long getVerForEntryId(string entryid)
        {
            throw new NotSupportedException();
        }

        public override string getItemDescr(string entryid)
        {
            return entryid;
        }

        public override string GetType2()
        {
            return Properties.Resources.request_syncfiles;
        }
    }
}
