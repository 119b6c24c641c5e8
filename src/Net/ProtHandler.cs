/*
 * Keeps one process-wide table of protocol items keyed by a rising long id, so callers can
 * register an item, fetch it later by that id and remove it. The shared instance is created lazily
 * under a static lock. The id counter has its own lock, and the table is locked on its dictionary.
 * Registering a ProtSyncItem first scans for items of the same runtime type, then either replaces
 * one or refuses the new item.
 */
using System;
using System.Collections.Generic;

namespace BelraTix.Net
{
    class ProtHandler
    {
        private static ProtHandler instance = null;
        private static Object ilock = new object();

        public static ProtHandler Instance
        {
            get
            {
                // Concurrent first calls serialize here, so all of them get the same instance.
                lock (ilock)
                {
                    if (instance == null)
                    {
                        instance = new ProtHandler();
                    }
                    return instance;
                }
            }
        }

        Dictionary<long, ProtItem> protItems;
        private long reqid;
        private Object idlock = new object();

        protected ProtHandler()
        {
            this.reqid = 0;
            this.protItems = new Dictionary<long, ProtItem>();
        }


        /// <summary>
        /// Each abort's exception is swallowed so one failing item does not stop the rest from
        /// being aborted. The singleton and id counter stay as they are, so ids keep rising after
        /// this.
        /// </summary>
        public void destroyInstance()
        {
            lock (protItems)
            {
                foreach (ProtItem protItem in protItems.Values)
                {
                    try
                    {
                        protItem.abort();
                    }
                    catch (Exception)
                    {
                        
                    }
                }

                protItems.Clear();
            }
        }

        public long registerItem(ProtItem protItem)
        {
            // The id is taken before the checks below, so a refused registration still uses up a
            // number.
            long id = getNextId();

            lock (protItems)
            {
                if (protItem is ProtSyncItem)
                {
                    ProtSyncItem item = protItem as ProtSyncItem;

                    // only ONE ProtSyncItem per device and task allowed
                    foreach (long otherId in protItems.Keys)
                    {
                        // The check needs an exact runtime type match; a derived type counts as a
                        // different task.
                        if (item.GetType().Equals(protItems[otherId].GetType()))
                        {
                            if (item.DeviceId == (protItems[otherId] as ProtSyncItem).DeviceId)
                            {
                                protItems[otherId].abort();
                                protItems.Remove(otherId);
                                // Breaking right after Remove is needed because the dictionary
                                // changed during enumeration, so only the first matching item is
                                // handled.
                                break;
                            }

                            if (protItems[otherId].isTimedOut())
                            {
                                protItems[otherId].abort();
                                protItems.Remove(otherId);
                                break;
                            }
                            else
                            {
                                // A running item of the same type for another device that has not
                                // timed out blocks the new one, which is aborted and gets STATUS_BUSY
                                // instead of an id.
                                protItem.abort();
                                return SyncMain.STATUS_BUSY;                                
                            }
                        }
                    }
                }

                protItems.Add(id, protItem);

                return id;
            }
        }

        public void removeItem(long id)
        {
            lock (protItems)
            {
                protItems.Remove(id);
            }
        }


        public ProtItem getItem(long id)
        {
            lock (protItems)
            {
                if (protItems.ContainsKey(id))
                {
                    ProtItem ret = protItems[id];
                    // Each successful lookup refreshes LastAccess; an unknown id returns null.
                    ret.LastAccess = DateTime.Now;

                    return ret;
                }
            }

            return null;
        }

        public long getNextId()
        {
            lock (idlock)
            {
                // The counter starts at zero and is incremented before use, so the first id is 1.
                reqid++;

                return reqid;
            }
        }

    }
}
