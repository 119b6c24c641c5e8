using System;
using System.Collections.Generic;
using System.Linq;

namespace BelraTix.Model
{
	public class MModel
	{
		private static MModel instance;

		public static MModel Instance {
			get {
				if (instance == null){
					instance = new MModel();
				}
				return instance;
			}
		}

		private List<Device> devices;

		private object dlock = new Object();

		protected MModel()
		{
			lock (dlock) {
				devices = Db.Dao.Instance.readDevicesList();
			}
		}

		public List<Device> getDevicesList()
		{
			List<Device> result;
			lock (dlock) {
				// Callers get a copy, so they can iterate it while other threads add or remove
				// devices.
				result = new List<Device>(devices);
			}
			return result;
		}

		/// <summary>
		/// Gets a device from his Uid
		/// </summary>
		/// <returns>The device.</returns>
		/// <param name="uid">Uid.</param>
		public Device getDevice(string uid)
		{
			Device d;
			lock (dlock) {
				IEnumerable<Device> queryDevices =  devices.Where(device => device.Uid.Equals(uid));
				// Null when nothing matches; the first match when several share the uid.
				d = queryDevices.Count() == 0 ? null : queryDevices.First();
			}
			return d;
		}

		/// <summary>
		/// Gets a device using his table id
		/// </summary>
		/// <returns>The device by identifier.</returns>
		/// <param name="id">Identifier.</param>
		public Device getDeviceById(long id)
		{
			Device d;
			lock (dlock) {
				IEnumerable<Device> queryDevices = devices.Where(device => device.Id == id);
				d = queryDevices.Count() == 0 ? null : queryDevices.First();
			}
			return d;
		}

		/// <summary>
		/// Removes a device 
		/// </summary>
		/// <param name="uid">Uid.</param>
		public void removeDevice(string uid)
		{
			lock (dlock) {
				IEnumerable<Device> queryDevices =  devices.Where(device => device.Uid.Equals(uid));
				Device d = queryDevices.Count() == 0 ? null : queryDevices.First();
				
				if (d != null) {
					// History rows go first, so none are left pointing at a device whose row is
					// gone.
					Db.Dao.Instance.execNq("DELETE FROM SYNCLOG WHERE DEVICEID="+d.Id);
					Db.Dao.Instance.execNq("DELETE FROM FILELOG WHERE DEVICEID="+d.Id);
					// Single quotes in the uid are doubled to stay inside the SQL string literal.
					Db.Dao.Instance.execNq("DELETE FROM DEVICES WHERE UID='"+d.Uid.Replace("'", "''")+"'");
					devices.Remove(d);
				}
			}
			// Runs outside the lock and refreshes the list even when no device matched.
			BelraTix.FMain.Instance.notifyFunc(new FMain.PlainMethodDelegate(BelraTix.FMain.Instance.fillListView));
		}

		/// <summary>
		/// inserts a new device in the device list.
		/// </summary>
		/// <param name="d">D.</param>
		public void newDevice(Device d)
		{
			try {
				d.Id = Db.Dao.Instance.execInsert("DEVICES",
				                                     new String[] {"UID","BRAND","DEVICE","MODEL"},
				                                     new object[] { d.Uid,d.Brand,d.SDevice,d.Model } );
				lock (dlock) {
					devices.Add(d);
				}

			} catch (Exception e) {
				// Also reached if adding to the list fails after the insert; d.Id holds the new
				// row id only once execInsert has returned.
				Db.Dao.Instance.execNq("DELETE FROM DEVICES WHERE ID="+d.Id);
				Logger.logMessage(Logger.Severity.ERROR, Properties.Resources.dberror +" "+ e.ToString());
				// The pairing's commit reports the failure to the phone.
				throw;
			}
			FMain.Instance.notifyDeviceFunc(new FMain.NewDeviceNotifyDelegate(FMain.Instance.NewDeviceImpl), d);
		}

		/// <summary>
		/// Updates the device sync time to now.
		/// </summary>
		/// <param name="id">Identifier.</param>
		public void updateDeviceSyncTimeToNow(long id)
		{
			Device d = getDeviceById(id);
			if (d != null) {
				lock (dlock) {
					// The in-memory time and the stored one are set under one lock, so other lock
					// holders see them agree.
					d.MTime = DateTime.Now;
					Db.Dao.Instance.updateDeviceTimeStamp(id, d.MTime);
				}
				FMain.Instance.notifyFunc(new FMain.PlainMethodDelegate(FMain.Instance.fillListView));
			}
		}
	}
}
