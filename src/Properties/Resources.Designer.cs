namespace BelraTix.Properties {
    using System.Reflection;

    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    internal class Resources {
        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("BelraTix.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string abort_request { get { return ResourceManager.GetString("abort_request", resourceCulture); } }
        internal static System.Drawing.Bitmap accept { get { object obj = ResourceManager.GetObject("accept", resourceCulture); return (System.Drawing.Bitmap)obj; } }
        internal static string addressempty { get { return ResourceManager.GetString("addressempty", resourceCulture); } }
        internal static string app_ending { get { return ResourceManager.GetString("app_ending", resourceCulture); } }
        internal static string appiniterror { get { return ResourceManager.GetString("appiniterror", resourceCulture); } }
        internal static string built_in_cert { get { return ResourceManager.GetString("built_in_cert", resourceCulture); } }
        internal static string CERT_PWD { get { return ResourceManager.GetString("CERT_PWD", resourceCulture); } }
        internal static string calc_progress { get { return ResourceManager.GetString("calc_progress", resourceCulture); } }
        internal static string calendar_read_error { get { return ResourceManager.GetString("calendar_read_error", resourceCulture); } }
        internal static System.Drawing.Bitmap cancel { get { object obj = ResourceManager.GetObject("cancel", resourceCulture); return (System.Drawing.Bitmap)obj; } }
        internal static string cannot_create_tempdir { get { return ResourceManager.GetString("cannot_create_tempdir", resourceCulture); } }
        internal static string cannot_start_ssl { get { return ResourceManager.GetString("cannot_start_ssl", resourceCulture); } }
        internal static string cert_selected { get { return ResourceManager.GetString("cert_selected", resourceCulture); } }
        internal static string comparing_calevent { get { return ResourceManager.GetString("comparing_calevent", resourceCulture); } }
        internal static string comparing_contact { get { return ResourceManager.GetString("comparing_contact", resourceCulture); } }
        internal static string comparing_note { get { return ResourceManager.GetString("comparing_note", resourceCulture); } }
        internal static string comparing_task { get { return ResourceManager.GetString("comparing_task", resourceCulture); } }
        internal static string connecion_closed { get { return ResourceManager.GetString("connecion_closed", resourceCulture); } }
        internal static string contact_read_error { get { return ResourceManager.GetString("contact_read_error", resourceCulture); } }
        internal static string contacts { get { return ResourceManager.GetString("contacts", resourceCulture); } }
        internal static string couldnot_swap_files { get { return ResourceManager.GetString("couldnot_swap_files", resourceCulture); } }
        internal static string dberror { get { return ResourceManager.GetString("dberror", resourceCulture); } }
        internal static string deactivate_response { get { return ResourceManager.GetString("deactivate_response", resourceCulture); } }
        internal static string deleted_duplicate_bian { get { return ResourceManager.GetString("deleted_duplicate_bian", resourceCulture); } }
        internal static string deleting_calevent { get { return ResourceManager.GetString("deleting_calevent", resourceCulture); } }
        internal static string deleting_category { get { return ResourceManager.GetString("deleting_category", resourceCulture); } }
        internal static string deleting_contact { get { return ResourceManager.GetString("deleting_contact", resourceCulture); } }
        internal static string deleting_note { get { return ResourceManager.GetString("deleting_note", resourceCulture); } }
        internal static string deleting_task { get { return ResourceManager.GetString("deleting_task", resourceCulture); } }
        internal static string device_confirmed_deletion { get { return ResourceManager.GetString("device_confirmed_deletion", resourceCulture); } }
        internal static string device_created_directory { get { return ResourceManager.GetString("device_created_directory", resourceCulture); } }
        internal static string device_downloaded { get { return ResourceManager.GetString("device_downloaded", resourceCulture); } }
        internal static string directoryerror { get { return ResourceManager.GetString("directoryerror", resourceCulture); } }
        internal static string download_nonexistent_file { get { return ResourceManager.GetString("download_nonexistent_file", resourceCulture); } }
        internal static string email_address { get { return ResourceManager.GetString("email_address", resourceCulture); } }
        internal static string email_address_invalid { get { return ResourceManager.GetString("email_address_invalid", resourceCulture); } }
        internal static string error { get { return ResourceManager.GetString("error", resourceCulture); } }
        internal static string events { get { return ResourceManager.GetString("events", resourceCulture); } }
        internal static string file_move_failed { get { return ResourceManager.GetString("file_move_failed", resourceCulture); } }
        internal static string file_transferredin_ok { get { return ResourceManager.GetString("file_transferredin_ok", resourceCulture); } }
        internal static string filename_too_long { get { return ResourceManager.GetString("filename_too_long", resourceCulture); } }
        internal static string filesizeerror { get { return ResourceManager.GetString("filesizeerror", resourceCulture); } }
        internal static string filetime_changed_transfer { get { return ResourceManager.GetString("filetime_changed_transfer", resourceCulture); } }
        internal static string filetransfer_abandoned { get { return ResourceManager.GetString("filetransfer_abandoned", resourceCulture); } }
        internal static string filetransfer_rejected { get { return ResourceManager.GetString("filetransfer_rejected", resourceCulture); } }
        internal static string final_file_opfailed { get { return ResourceManager.GetString("final_file_opfailed", resourceCulture); } }
        internal static string fsize_verified { get { return ResourceManager.GetString("fsize_verified", resourceCulture); } }
        internal static string furigana_update { get { return ResourceManager.GetString("furigana_update", resourceCulture); } }
        internal static string help_local_sync { get { return ResourceManager.GetString("help_local_sync", resourceCulture); } }
        internal static string help_qa { get { return ResourceManager.GetString("help_qa", resourceCulture); } }
        internal static string initiate_request { get { return ResourceManager.GetString("initiate_request", resourceCulture); } }
        internal static string install_net35 { get { return ResourceManager.GetString("install_net35", resourceCulture); } }
        internal static string item_pairing { get { return ResourceManager.GetString("item_pairing", resourceCulture); } }
        internal static string licence { get { return ResourceManager.GetString("licence", resourceCulture); } }
        internal static string loaded_custom_cert { get { return ResourceManager.GetString("loaded_custom_cert", resourceCulture); } }
        internal static string lsan_running { get { return ResourceManager.GetString("lsan_running", resourceCulture); } }
        internal static string lsupdate { get { return ResourceManager.GetString("lsupdate", resourceCulture); } }
        internal static string lsync_running { get { return ResourceManager.GetString("lsync_running", resourceCulture); } }
        internal static string manual_action_required { get { return ResourceManager.GetString("manual_action_required", resourceCulture); } }
        internal static string md5_notconfirmed { get { return ResourceManager.GetString("md5_notconfirmed", resourceCulture); } }
        internal static string md5_verified { get { return ResourceManager.GetString("md5_verified", resourceCulture); } }
        internal static string multiple_addresses { get { return ResourceManager.GetString("multiple_addresses", resourceCulture); } }
        internal static string neterror { get { return ResourceManager.GetString("neterror", resourceCulture); } }
        internal static string nooutl { get { return ResourceManager.GetString("nooutl", resourceCulture); } }
        internal static string nosyncdir { get { return ResourceManager.GetString("nosyncdir", resourceCulture); } }
        internal static string notes { get { return ResourceManager.GetString("notes", resourceCulture); } }
        internal static string occurence_not_deleted { get { return ResourceManager.GetString("occurence_not_deleted", resourceCulture); } }
        internal static string of { get { return ResourceManager.GetString("of", resourceCulture); } }
        internal static string outlook_failed { get { return ResourceManager.GetString("outlook_failed", resourceCulture); } }
        internal static string outlook_less { get { return ResourceManager.GetString("outlook_less", resourceCulture); } }
        internal static string pairing_request { get { return ResourceManager.GetString("pairing_request", resourceCulture); } }
        internal static string pc_deleted { get { return ResourceManager.GetString("pc_deleted", resourceCulture); } }
        internal static string pc_directory_created { get { return ResourceManager.GetString("pc_directory_created", resourceCulture); } }
        internal static string process_changes { get { return ResourceManager.GetString("process_changes", resourceCulture); } }
        internal static string processing { get { return ResourceManager.GetString("processing", resourceCulture); } }
        internal static string proterror { get { return ResourceManager.GetString("proterror", resourceCulture); } }
        internal static string reading_outldata { get { return ResourceManager.GetString("reading_outldata", resourceCulture); } }
        internal static string received_calevent { get { return ResourceManager.GetString("received_calevent", resourceCulture); } }
        internal static string received_category { get { return ResourceManager.GetString("received_category", resourceCulture); } }
        internal static string received_contact { get { return ResourceManager.GetString("received_contact", resourceCulture); } }
        internal static string received_fileinfo { get { return ResourceManager.GetString("received_fileinfo", resourceCulture); } }
        internal static string received_note { get { return ResourceManager.GetString("received_note", resourceCulture); } }
        internal static string received_task { get { return ResourceManager.GetString("received_task", resourceCulture); } }
        internal static string receiving_data { get { return ResourceManager.GetString("receiving_data", resourceCulture); } }
        internal static string request_aborted { get { return ResourceManager.GetString("request_aborted", resourceCulture); } }
        internal static string request_finished_ok { get { return ResourceManager.GetString("request_finished_ok", resourceCulture); } }
        internal static string request_registrationverification { get { return ResourceManager.GetString("request_registrationverification", resourceCulture); } }
        internal static string request_synccal { get { return ResourceManager.GetString("request_synccal", resourceCulture); } }
        internal static string request_synccategories { get { return ResourceManager.GetString("request_synccategories", resourceCulture); } }
        internal static string request_synccontacts { get { return ResourceManager.GetString("request_synccontacts", resourceCulture); } }
        internal static string request_syncfiles { get { return ResourceManager.GetString("request_syncfiles", resourceCulture); } }
        internal static string request_syncnotes { get { return ResourceManager.GetString("request_syncnotes", resourceCulture); } }
        internal static string request_synctasks { get { return ResourceManager.GetString("request_synctasks", resourceCulture); } }
        internal static string sending_calevent { get { return ResourceManager.GetString("sending_calevent", resourceCulture); } }
        internal static string sending_category { get { return ResourceManager.GetString("sending_category", resourceCulture); } }
        internal static string sending_contact { get { return ResourceManager.GetString("sending_contact", resourceCulture); } }
        internal static string sending_data { get { return ResourceManager.GetString("sending_data", resourceCulture); } }
        internal static string sending_note { get { return ResourceManager.GetString("sending_note", resourceCulture); } }
        internal static string sending_task { get { return ResourceManager.GetString("sending_task", resourceCulture); } }
        internal static string service_started { get { return ResourceManager.GetString("service_started", resourceCulture); } }
        internal static string skipped_events { get { return ResourceManager.GetString("skipped_events", resourceCulture); } }
        internal static string ssl_info { get { return ResourceManager.GetString("ssl_info", resourceCulture); } }
        internal static string ssl_started_builtin { get { return ResourceManager.GetString("ssl_started_builtin", resourceCulture); } }
        internal static string ssl_started_custom { get { return ResourceManager.GetString("ssl_started_custom", resourceCulture); } }
        internal static string ssl_stopped { get { return ResourceManager.GetString("ssl_stopped", resourceCulture); } }
        internal static string stop_request { get { return ResourceManager.GetString("stop_request", resourceCulture); } }
        internal static System.Drawing.Bitmap sync { get { object obj = ResourceManager.GetObject("sync", resourceCulture); return (System.Drawing.Bitmap)obj; } }
        internal static string sync_calculated { get { return ResourceManager.GetString("sync_calculated", resourceCulture); } }
        internal static string sync_error { get { return ResourceManager.GetString("sync_error", resourceCulture); } }
        internal static string sync_initiated { get { return ResourceManager.GetString("sync_initiated", resourceCulture); } }
        internal static System.Drawing.Icon synchdpi { get { object obj = ResourceManager.GetObject("synchdpi", resourceCulture); return (System.Drawing.Icon)obj; } }
        internal static System.Drawing.Icon syncldpi { get { object obj = ResourceManager.GetObject("syncldpi", resourceCulture); return (System.Drawing.Icon)obj; } }
        internal static string task_read_error { get { return ResourceManager.GetString("task_read_error", resourceCulture); } }
        internal static string tasks { get { return ResourceManager.GetString("tasks", resourceCulture); } }
        internal static string timeout { get { return ResourceManager.GetString("timeout", resourceCulture); } }
        internal static System.Drawing.Icon transmit_add { get { object obj = ResourceManager.GetObject("transmit_add", resourceCulture); return (System.Drawing.Icon)obj; } }
        internal static string unauthorized_operation { get { return ResourceManager.GetString("unauthorized_operation", resourceCulture); } }
        internal static string unkdevice { get { return ResourceManager.GetString("unkdevice", resourceCulture); } }
        internal static string unknown_event { get { return ResourceManager.GetString("unknown_event", resourceCulture); } }
        internal static string unknown_event_delete { get { return ResourceManager.GetString("unknown_event_delete", resourceCulture); } }
        internal static string unknown_file { get { return ResourceManager.GetString("unknown_file", resourceCulture); } }
        internal static string unregistered_file_uploaded { get { return ResourceManager.GetString("unregistered_file_uploaded", resourceCulture); } }
        internal static string unsupportedop { get { return ResourceManager.GetString("unsupportedop", resourceCulture); } }
        internal static string usbconnected { get { return ResourceManager.GetString("usbconnected", resourceCulture); } }
        internal static string usberror { get { return ResourceManager.GetString("usberror", resourceCulture); } }
        internal static string usbhint { get { return ResourceManager.GetString("usbhint", resourceCulture); } }
        internal static string warning { get { return ResourceManager.GetString("warning", resourceCulture); } }
        internal static System.Drawing.Bitmap wifi { get { object obj = ResourceManager.GetObject("wifi", resourceCulture); return (System.Drawing.Bitmap)obj; } }
    }
}
