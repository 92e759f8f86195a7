/*
 * Serialisable response shapes, each with an error text: a table of field names with string
 * records, per-field type descriptions, and a single scalar value.
 */
namespace Lanralin.Core {
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract(Namespace = "")]
    public class LanralinDayResponse {
        [DataMember]
        public string Error = string.Empty;

        [DataMember]
        public string[] Fields = new string[0];

        /// <summary>
        /// Records starts as an empty list rather than null, and Fields starts as an empty array.
        /// </summary>
        [DataMember]
        public List<string[]> Records = new List<string[]>();
    }

    [DataContract(Namespace = "")]
    public class LanralinDayFieldInfo {
        public LanralinDayFieldInfo(string name, System.Type type) {
            this.Name = name;
            // Stores the type's ToString name, such as "System.String", rather than the type
            // itself, so it serialises as text.
            this.Type = type.ToString();
        }
        [DataMember]
        public string Name;
        
        [DataMember]
        public string Type;
    }

    [DataContract(Namespace = "")]
    public class LanralinDayQueryInfoResponse {
        [DataMember]
        public string Error = string.Empty;

        [DataMember]
        public LanralinDayFieldInfo[] FieldInfoList = new LanralinDayFieldInfo[0];
    }

    public class LanralinDayScalarResponse {
        [DataMember]
        public string Error= string.Empty;
        
        /// <summary>
        /// The scalar is held as text.
        /// </summary>
        [DataMember]
        public string value;
        
        [DataMember]
        public string Type;
    }
}
