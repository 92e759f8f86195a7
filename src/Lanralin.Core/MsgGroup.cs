/*
 * Serialisable message items, each with text, link and timestamp, and groups of them under an id.
 * A group can print as newline-joined message texts or convert to an InfoPage that holds only
 * those texts.
 */
namespace Lanralin.Core {
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "")]
    public class MsgGroupItem {
        public MsgGroupItem(string msg, string link, DateTime time) {
            Msg = msg;
            Link = link;
            Time = time;
        }

        /// <summary>
        /// A message without a link or time gets an empty link and DateTime.MinValue as the no-time
        /// marker.
        /// </summary>
        public MsgGroupItem(string msg)
            : this(msg, "", DateTime.MinValue) {
        }

        public MsgGroupItem()
            : this("") {
        }

        [DataMember]
        public string Msg {
            get;
            set;
        }

        [DataMember]
        public string Link {
            get;
            set;
        }

        [DataMember]
        public DateTime Time {
            get;
            set;
        }

        public bool IsEmptyMsg {
            get { return string.IsNullOrEmpty(Msg); }
        }

        public override int GetHashCode() {
            int ret = 0;
            if (Msg != null)
                ret ^= Msg.GetHashCode();
            if (Link != null)
                ret ^= Link.GetHashCode();
            // MinValue is left out of the hash; items that are equal under Equals still hash alike
            // because both then carry MinValue.
            if (Time != DateTime.MinValue)
                ret ^= Time.GetHashCode();
            return ret;
        }

        public override bool Equals(object obj) {
            MsgGroupItem arg = obj as MsgGroupItem;
            if (arg == null)
                return false;
            // Strings compare ordinally with ==, so case matters and null matches only null.
            return Msg == arg.Msg && Link == arg.Link && Time == arg.Time;
        }

        public override string ToString() {
            return Msg;
        }
    }

    [DataContract(Namespace = "")]
    public class MsgGroup {
        public MsgGroup() {
            Msgs = new List<MsgGroupItem>();
        }

        public MsgGroup(string id, MsgGroupItem[] msgs) {
            Msgs = new List<MsgGroupItem>(msgs);
            Id = id;
        }

        [DataMember]
        public string Id {
            get;
            set;
        }

        [DataMember]
        public virtual List<MsgGroupItem> Msgs {
            get;
            set;
        }

        public override string ToString() {
            if (Msgs == null)
                return base.ToString();
            // string.Join calls each item's ToString, which returns its Msg text.
            return string.Join(Environment.NewLine, Msgs);
        }

        /// <summary>
        /// Copies only each Msg into a new InfoPage with the same id, dropping links and times; a
        /// null Msgs list throws.
        /// </summary>
        public InfoPage ToInfoPage() {
            var v = new List<string>();
            for (int i = 0; i < Msgs.Count; i++) {
                v.Add(Msgs[i].Msg);
            }
            return new InfoPage(Id, v.ToArray());
        }

    }
}
