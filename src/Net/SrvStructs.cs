using System;
using System.Linq;
using CookComputing.XmlRpc;
using System.Windows.Forms;

namespace BelraTix.Net {
	public struct OpResult {
		public long rid;
		public string text;
		
		public OpResult(long rid, string text) {
			this.rid = rid;
			this.text = text;
		}
	}
	
	public struct NoteData {
		public long opresult;
		public string text;
		public string categories;
		
		public NoteData(long opresult, string text, string categories) {
			this.opresult = opresult;
			this.text = text;
			this.categories = categories;
		}
		
		public string getTitle() {
			string res = (text == null ? "" : text).Trim();
			try {
				res = res.Substring(0,Math.Min(40,res.Length));
				res = res.Split('\n')[0].Trim();
			}catch(Exception) {
				//ignore
			}
			return res;
		}
	}
	
	public struct CategoryData {
		public long opresult;
		public string text;
		public int colorid;
		
		public CategoryData(long opresult, string text, int colorid) {
			this.opresult = opresult;
			this.text = text;
			this.colorid = colorid;
		}
	}
	
	public struct TaskData {
		public long opresult;
		public STask task;
		
		public TaskData(long opresult, STask task) {
			this.opresult = opresult;
			this.task = task;
		}
	}
	
	public struct ContactData {
		public long opresult;
		public SContact contact;
		
		public ContactData(long opresult, SContact contact) {
			this.opresult = opresult;
			this.contact = contact;
		}
	}
	
	public struct CalEventData {
		public long opresult;
		public SCalEvent calevent;
		
		public CalEventData(long opresult, SCalEvent calevent) {
			this.opresult = opresult;
			this.calevent = calevent;
		}
	}
	
	public struct SrvInfo {
		public long rid;
		public long protoVersion;
		public string uid;
		public string machinename;
		public int sslPort;
		public int ccer;
		
		public SrvInfo(long rid, long protoVersion, string uid, int sslPort, int ccer) {
			this.rid = rid;
			this.protoVersion = protoVersion;
			this.uid = uid;
			machinename = Environment.MachineName;
			this.sslPort = sslPort;
			this.ccer = ccer;
		}
	}
	
	public struct SNote {
		public string text;
		public string categories;
		
		public string getTitle() {
			string res = (text == null ? "" : text).Trim();
			try {
				res = res.Substring(0,Math.Min(40,res.Length));
				res = res.Split('\n')[0].Trim();
			}catch(Exception) {
				//ignore
			}
			return res;
		}
	}
	
	public struct STask {
		/// <summary>
		/// long note
		/// </summary>
		public string body;
		
		/// <summary>
		/// long category list
		/// </summary>
		public string categories;
		
		public string datecompleted;
		
		public string duedate;
		
		///<summary>
		///1,2,3
		///</summary>
		public int importance;

		/// <summary>
		/// percentage
		/// </summary>
		public int prccomplete;

		public int remset;
		
		public string remtime;
		/// <summary>
		/// - 1,2,3
		/// </summary>
		public int sensitivity;
		
		public string startdate;
		
		///<summary>
		///- 0,1,2
		///</summary>
		public int status;
		
		/// <summary>
		/// title
		/// </summary>
		public string subject;

		/// <summary>
		/// 1 - recurring
		/// </summary>
		public int isrecurring;
		
		public int rdayofmonth;
		
		/// <summary>
		/// 1,2,4,8,16,32,64
		/// </summary>
		public int rdayofweekmask;
		
		/// <summary>
		/// duration in ms
		/// </summary>
		public long rduration;
		
		public int rinterval;
		
		public int rinstance;
		
		public int rmonthofyear;
		
		public int roccurences;
		
		public string renddate;
		
		public string rstartdate;
		
		public int rrecurrencetype;
		
		public int rregenerate;
		
		public long parid;
		
		public long order;
		
		public string conversationIndex;
		
		public STask(bool empty) {
			body = "";
			categories = "";
			datecompleted = "";
			duedate = "";
			importance = 0;
			prccomplete = 0;
			remset = 0;
			remtime = "";
			sensitivity = 0;
			startdate = "";
			status = 0;
			subject = "";
			isrecurring = 0;
			rdayofmonth = 0;
			rdayofweekmask = 0;
			rduration = 0;
			rinterval = 0;
			rinstance = 0;
			rmonthofyear = 0;
			roccurences = 0;
			renddate = "";
			rstartdate = "";
			rrecurrencetype = 0;
			rregenerate = 0;
			parid = 0;
			order = 0;
			conversationIndex ="";
		}
		
		
		
	}
	public struct SContact {
		
		public string anniversary;
		public string birthday;
		public string body;
		public string title;
		public string firstname;
		public string middlename;
		public string lastname;
		public string suffix;
		public string companyname;
		public string jobtitle;
		
		/// <summary>
		/// Email
		/// </summary>
		public string email1;
		/// <summary>
		/// Email2
		/// </summary>
		public string email2;
		/// <summary>
		/// Email3
		/// </summary>
		public string email3;
		/// <summary>
		/// businessphone
		/// </summary>
		public string businessphone;
		/// <summary>
		/// carphone
		/// </summary>
		public string carphone;
		/// <summary>
		/// homephone
		/// </summary>
		public string homephone;
		/// <summary>
		/// mobilephone
		/// </summary>
		public string mobilephone;
		/// <summary>
		/// hcity
		/// </summary>
		public string hcity;
		/// <summary>
		/// hstate
		/// </summary>
		public string hstate;
		/// <summary>
		/// hcountry
		/// </summary>
		public string hcountry;
		/// <summary>
		/// hzip
		/// </summary>
		public string hzip;
		/// <summary>
		/// hstreet
		/// </summary>
		public string hstreet;
		/// <summary>
		/// bcity
		/// </summary>
		public string bcity;
		/// <summary>
		/// bstate
		/// </summary>
		public string bstate;
		/// <summary>
		/// bcountry
		/// </summary>
		public string bcountry;
		/// <summary>
		/// bzip
		/// </summary>
		public string bzip;
		/// <summary>
		/// bstreet
		/// </summary>
		public string bstreet;
		/// <summary>
		/// categories (list)
		/// </summary>
		public string categories;
		/// <summary>
		/// encoded photo
		/// </summary>
		public string photo;
		
		/// <summary>
		/// faxworkphone
		/// </summary>
		public string faxwork;
		/// <summary>
		/// otherAddress City
		/// </summary>
		public string ocity;
		/// <summary>
		/// otherAddress State
		/// </summary>
		public string ostate;
		/// <summary>
		/// otherAddress Country
		/// </summary>
		public string ocountry;
		/// <summary>
		/// otherAddress Zip
		/// </summary>
		public string ozip;
		/// <summary>
		/// otherAddress Street
		/// </summary>
		public string ostreet;
		/// <summary>
		/// faxhomephone
		/// </summary>
		public string faxhome;
		/// <summary>
		/// pagerphone
		/// </summary>
		public string pager;
		/// <summary>
		/// otherphone
		/// </summary>
		public string otherphone;
		/// <summary>
		/// callbackphone
		/// </summary>
		public string callbackphone;
		/// <summary>
		/// companymainphone
		/// </summary>
		public string companymainphone;
		/// <summary>
		/// isdnphone
		/// </summary>
		public string isdnnumber;
		/// <summary>
		/// otherfaxphone
		/// </summary>
		public string otherfax;
		/// <summary>
		/// radiophone
		/// </summary>
		public string radionumber;
		/// <summary>
		/// telexphone
		/// </summary>
		public string telexnumber;
		/// <summary>
		/// ttyttdphone
		/// </summary>
		public string ttyttd;
		/// <summary>
		/// assistantphone
		/// </summary>
		public string assistantphone;
		
		/// <summary>
		/// department name
		/// </summary>
		public string department;
		/// <summary>
		/// office/room location
		/// </summary>
		public string officelocation;
		/// <summary>
		/// webpage
		/// </summary>
		public string webpage;
		/// <summary>
		/// say, spouse name
		/// </summary>
		public string partner;
		/// <summary>
		/// firstname pronunciation
		/// </summary>
		public string yomiFirstName;
		/// <summary>
		/// lastname pronunciation
		/// </summary>
		public string yomiLastName;
		/// <summary>
		/// company pronunciation
		/// </summary>
		public string yomiCompany;
		
		public SContact(bool empty) {
			anniversary="";
			bcity="";
			bcountry="";
			birthday="";
			body="";
			bstate="";
			bstreet="";
			businessphone="";
			bzip="";
			carphone="";
			categories="";
			companyname="";
			email1="";
			email2="";
			email3="";
			firstname="";
			hcity="";
			hcountry="";
			homephone="";
			hstate="";
			hstreet="";
			hzip="";
			jobtitle="";
			lastname="";
			middlename="";
			mobilephone="";
			suffix="";
			title="";
			photo="";
			faxwork="";
			ocity="";
			ostate="";
			ocountry="";
			ozip="";
			ostreet="";
			faxhome="";
			pager="";
			otherphone="";
			callbackphone="";
			companymainphone="";
			isdnnumber="";
			otherfax="";
			radionumber="";
			telexnumber="";
			ttyttd="";
			assistantphone="";
			department="";
			officelocation="";
			webpage="";
			partner="";
			yomiFirstName ="";
			yomiLastName ="";
			yomiCompany ="";
		}
		
		public string getFLName() {
			string fn = BelraTix.Utils.Ut.nz(firstname);
			string ln = BelraTix.Utils.Ut.nz(lastname);
			if (fn.Length == 0) {
				fn = ln;
			} else {
				if (ln.Length != 0) {
					fn = fn + " " + ln;
				}
			}
			return fn;
		}
	}
	
	public struct SCalEvent {
		public int visibility;
		public string lastDate;

		public int hasalarm;
		public string dtstart;
		public string dtend;
		/// <summary>
		/// subject
		/// </summary>
		public string title;
		public string attendees;
		public string description;
		public string location;
		public int allday;
		public long duration;

		#region Recurrence
		public int dayofmonth;
		/// <summary>
		/// 1,2,4,8,16,32,64
		/// </summary>
		public int dayofweekmask;
		/// <summary>
		/// instance id for pm use (-1 if not instance)
		/// </summary>
		public int instance;
		public int interval;
		public int monthofyear;
		public int occurences;
		/// <summary>
		/// recurrence pattern ends on (-1 if no end date)
		/// has to be stored in UTC
		/// </summary>
		public string enddate;
		/// <summary>
		/// 0 - daily,
		/// 1 - weekly,
		/// 2 - monthly,
		/// 3 - yearly,
		/// -1 - unknown
		/// </summary>
		public int recurrencetype;
		#endregion
		public int remindermin;
		
		
		/// <summary>
		/// e-mail address
		/// </summary>
		public string organizer;
		/// <summary>
		/// 
		/// 0 - free
		/// 1 - tentative
		/// 2 - busy
		/// 3 - out of office
		/// 
		/// </summary>
		public int meetingstatus;
		
		public long originaleventid;
		
		/// <summary>
		/// in utc string
		/// </summary>
		public string originaldate;
		
		public int deleted;
		
		public string timezone;
		
		/// <summary>
		/// category list, separated with ;
		/// </summary>
		public string categories;
		
		/// <summary>
		/// 
		///0 Free
		///1 Tentative
		///2 Busy
		///3 Away from the office
		///
		/// </summary>
		public int availability;
		
		public SCalEvent(bool empty) {
			visibility = 0;
			lastDate ="";
			hasalarm=0;
			dtstart="";
			title="";
			attendees="";
			description="";
			location="";
			dtend="";
			allday=0;
			duration=0;
			dayofmonth = 0;
			dayofweekmask = 0;
			instance = 0;
			interval = 0;
			monthofyear = 0;
			occurences = 0;
			enddate = "";
			recurrencetype = -1;
			remindermin = -1;
			organizer = "";
			meetingstatus = 1;
			originaleventid = -1;
			deleted = 0;
			originaldate = "";
			timezone = "";
			categories = "";
			availability = -1;
		}
		
		public string getRealDtStartAsString() {
			if (dtstart == "") {
				return "";
			}
			try {
				DateTime dt;
				if (allday == 1) {
					dt = Model.DateUtils.StringToDate(Outl.OController.removeTimeZoneFromString(dtstart));
				} else {
					dt = Model.DateUtils.StringToDate(dtstart);
				}
				return dt.ToString("g");
			}catch(Exception) {
				return "";
			}
		}
	}
	
	/// <summary>
	/// Starts a sync session: the device uid, the sync type (1 notes, 2 categories, 3 tasks,
	/// 4 contacts, 5 files, 6 calendar, 10 registration check) and the side that wins a conflict
	/// (0 the device).
	/// </summary>
	public struct SyncReqest {
		public string uid;
		public int type;
		public int conflwin;
	}
	
	public struct PairRequest {
		public string uid;
		public string device;
		public string model;
		public string brand;
	}
	
	public struct SCateg {
		public string text;
		/// <summary>
		/// Below 0: no colour.
		/// </summary>
		public int colorid;
	}
	
	/// <summary>
	/// A change on the phone: 1 modified, 2 removed.
	/// </summary>
	public struct SChItem {
		public long id;
		public int action;
	}
	
	public struct SIdNote {
		public long id;
		public SNote note;
	}
	
	public struct SIdTask {
		public long id;
		public STask task;
	}
	
	public struct SIdContact {
		public long id;
		public SContact contact;
	}
	
	public struct SIdCalEvent {
		public long id;
		public SCalEvent calevent;
	}
	
	/// <summary>
	/// A folder the phone syncs: its top-level name, which is also the subfolder's in the PC sync
	/// folder.
	/// </summary>
	public struct DirEntry {
		public string path;
	}
}
