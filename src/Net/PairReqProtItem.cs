/*
 * Wraps a pairing request as a protocol item. Constructing it asks FMain to create the request
 * form. commit turns the request's uid, device, model and brand into a stored Device, and abort
 * closes the form held in fprq.
 */
namespace BelraTix.Net {
    using System;
    using System.Windows.Forms;
    using System.Xml.Serialization;

    using BelraTix.Db;
    using BelraTix.Futil;
    using BelraTix.Model;
    using BelraTix.Outl;
    using BelraTix.Utils;
    using BelraTix.Properties;

    using log4net;

    public class PairReqProtItem : ProtItem {

        public PairRequest prq;
        public FPairRequest fprq;
        /// <summary>
        /// When prereset is true, any device stored under the same uid is removed before the new
        /// one is added.
        /// </summary>
        public bool prereset;

        // constructor
        public PairReqProtItem (PairRequest prq) {
            this.prq = prq;
            FMain.Instance.createPrqForm (this);
            prereset = false;
        }

        public override void commit () {
            // A Progression of STATUS_ABORTED marks a request that was not authorised, so
            // committing it is refused.
            if (Progression == SyncMain.STATUS_ABORTED) {
                throw new InvalidOperationException (Resources.unauthorized_operation);
            }
            Device d = new Device ();
            d.Uid = prq.uid;
            d.SDevice = prq.device;
            d.Model = prq.model;
            d.Brand = prq.brand;
            if (prereset) {
                MModel.Instance.removeDevice (d.Uid);
            }
            MModel.Instance.newDevice (d);
        }

        public override void abort () {
            FMain.Instance.closeForm (fprq);
        }

        public override string getRequestName () { return Resources.pairing_request; }
    }
}
