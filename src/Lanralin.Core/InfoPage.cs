/*
 * Serialisable page of text lines with an id; ToString joins the lines with the platform newline.
 */
namespace Lanralin.Core {
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    [DataContract(Namespace = "")]
    public class InfoPage {
        private List<string> m_Lines;

        public InfoPage(string id, string[] infoPageRows) {
            // The rows are copied into a new list, so later changes to the caller's array do not
            // reach the page; a null array throws.
            m_Lines = new List<string>(infoPageRows);
            Id = id;
        }

        [DataMember]
        public string Id {
            get;
            set;
        }

        [DataMember]
        public List<string> Lines {
            get { return m_Lines; }
            set { m_Lines = value; }
        }

        public override string ToString() {
            if (m_Lines == null)
                return base.ToString();
            return string.Join(Environment.NewLine, m_Lines);
        }

    }
}
