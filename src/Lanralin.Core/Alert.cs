/*
 * Holds one configured alert bound to an item, and moves it between an XML alerts file,
 * data-contract serialization and in-memory copies. LoadXml fills an instance from an Alert
 * element, including its Params and Actions children. GetAsXmlElement writes the same attribute
 * names back and leaves out values equal to their defaults. CopyTo copies either the full
 * configuration or, with onlyData, just the runtime state (previous cell values and parameter
 * values) onto an alert whose parameters already line up by index. The copy constructor and Clone
 * use the full copy. Equals compares the item, the cluster settings, the parameters and the
 * AND-linked ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class Alert : AlertBase, ICloneable
    {
        // данные GridCell в предыдущий тик
        // WARNING- модифицируется в рабочем потоке AlertsManager без блокировки!!!!!!
        // используется в GridsSinchronizer
        Dictionary<string, object> m_PrevCellsValues = new Dictionary<string, object>();
        /// <summary>
        /// Builds an alert from its template: change-mode templates get ChecksInterval 0 and others
        /// 10, and NextCheckTime starts at DateTime.MinValue, earlier than any real time.
        /// </summary>
        public Alert(AlertTemplateInfo templateInfo, int id, string itemId) :
            base(templateInfo.Name, id, itemId)
        {
            TemplateInfo = templateInfo;
            ValueDistance = 0;
            AlertImmediate = true;
            CondVal = false;
            ChecksInterval = templateInfo.ChangeMode ? 0 : 10;
            NextCheckTime = DateTime.MinValue;
            UpdStatus = Core.UpdStatus.None;
            IsClusterAlert = templateInfo.IsCluster;
        }

        /// <summary>
        /// Runs the full CopyTo (onlyData false), then resets UpdStatus to None, so a copy never
        /// carries over the source's update status.
        /// </summary>
        public Alert(Alert al)
        {
            al.CopyTo(this);
            UpdStatus = Core.UpdStatus.None;
        }
        /// <summary>
        /// Leaves every property at its type default (ParamsList and AndAlertsIds null,
        /// ChecksInterval 0, AlertImmediate false); LoadXml creates ParamsList itself if it is
        /// still null.
        /// </summary>
        public Alert()
        {

        }
        [DataMember]
        public AlertTemplateInfo TemplateInfo { get; set; }
        [DataMember]
        public bool AlertImmediate { get; set; }
        [DataMember]
        public int ChecksInterval { get; set; }
        [DataMember]
        public DateTime? NextCheckTime { get; set; }
        [DataMember]
        public double ValueDistance { get; set; }
        [DataMember]
        public bool? CondVal { get; set; }
        [DataMember]
        public List<AlertParameter> ParamsList { get; set; }
        [DataMember]
        public string ClusterCondition { get; set; }
        [DataMember]
        public List<int> AndAlertsIds { get; set; }
        // по умолчанию none
        [DataMember]
        public UpdStatus UpdStatus { get; set; }
        [DataMember]
        public string ItemCaption { get; set; }
        [DataMember]
        public bool IsClusterAlert { get; set; }
        /// <summary>
        /// The setter swaps in a different dictionary; CopyTo with onlyData adds entries into the
        /// target's current dictionary instead of replacing it.
        /// </summary>
        public Dictionary<string, object> PrevCellsValues
        {
            get
            {
                return m_PrevCellsValues;
            }
            set
            {
                m_PrevCellsValues = value;
            }
        }

        /// <summary>
        /// Id, Template and Item are required: a missing one throws NullReferenceException and a
        /// malformed Id throws from XmlConvert. Absent optional attributes leave the current
        /// property values unchanged. The only return is true, so failures show up as exceptions or
        /// log entries.
        /// </summary>
        public bool LoadXml(XmlElement el)
        {
            XmlAttributeCollection at = el.Attributes;
            Id = XmlConvert.ToInt32(at["Id"].Value);
            // Template ids are stored lower-case whatever their case in the file.
            TemplateId = at["Template"].Value.ToLower();
            // WARNING- для обратной совместимости во время перехода к контекстам
            ItemId = at["Item"].Value;
            if (at["CreateTime"] != null)
            {
                DateTime dt = DateTime.Now;
                // An unparsable CreateTime is logged and replaced by the time of loading.
                if (!DateTime.TryParse(at["CreateTime"].Value, out dt))
                {
                    dt = DateTime.Now;
                    Logger.WriteError("Alerts file: Bad attibute [CreateTime] type  in alert id {0} - set to now", Id);
                }
                Created = dt;
            }
            if (at["ClusterCondition"] != null)
            {
                ClusterCondition = at["ClusterCondition"].Value;
            }
            if (at["IsClusterAlert"] != null)
            {
                bool IsCluster = false;
                // An unparsable IsClusterAlert value silently becomes false, with no log entry.
                if (!Boolean.TryParse(at["IsClusterAlert"].Value, out IsCluster))
                {
                    IsCluster = false;
                }
                IsClusterAlert = IsCluster;
            }
            if (at["UpdStatus"] != null)
            {
                // не факт что этот атрибут всегда будет правильным
                // при загрузке из файла Upd всегда устанавливается в false
                UpdStatus upd = Core.UpdStatus.None;
                // On a failed parse Enum.TryParse leaves upd at the enum's default value, and that
                // value is assigned.
                if (!Enum.TryParse(at["UpdStatus"].Value, out upd))
                {
                    Logger.WriteError("Alerts file: Bad attibute [UpdStatus] in alert id {0}.set to none", Id);
                }
                UpdStatus = upd;
            }
            // Unlike the other attributes this uses DateTime.Parse, so a malformed non-empty value
            // throws FormatException and aborts the load; an empty value leaves OccurTime
            // unchanged.
            if (at["OccurredTime"] != null && !string.IsNullOrEmpty(at["OccurredTime"].Value))
            {
                OccurTime = DateTime.Parse(at["OccurredTime"].Value);
            }

            // The attribute is spelled AlertImmidate here and in GetAsXmlElement; renaming it on
            // one side only stops existing files from round-tripping.
            if (at["AlertImmidate"] != null)
            {
                bool vis = false;
                if (!bool.TryParse(at["AlertImmidate"].Value, out vis))
                {

                    Logger.WriteError("Alerts file: Bad attibute [AlertImmidate]  type in alert id {0} - set to false", Id);
                }
                AlertImmediate = vis;
            }
            if (at["ChecksInterval"] != null)
            {
                int cint = 0;
                if (!int.TryParse(at["ChecksInterval"].Value, out cint))
                {
                    Logger.WriteError("Alerts file: Bad attibute [ChecksInterval]  type in alert id {0} - set to 0", Id);
                }
                ChecksInterval = cint;
            }
            // Runs after both attributes are read and overrides an explicit false:
            // ChecksInterval="0" with AlertImmidate="False" still yields AlertImmediate true.
            if (ChecksInterval == 0)
            {
                AlertImmediate = true;
            }
            // а вот и нет. Теперь мы каждый раз алерты удаляем и заново создаем. Но значения они получают!
            // не со всеми параметрами сразу. Поэтому их фиг сортнешь....
            if (ParamsList == null)
            {
                // Parameters are appended, so calling LoadXml on an alert that already has
                // parameters adds to them rather than replacing them.
                ParamsList = new List<AlertParameter>();
            }
            foreach (XmlNode node in el.ChildNodes)
            {
                switch (node.Name)
                {
                    case "Params":
                        foreach (XmlNode p in node.ChildNodes)
                        {
                            AlertParameter ap = new AlertParameter(p as XmlElement);
                            ParamsList.Add(ap);
                        }
                        break;
                    case "Actions":
                        foreach (XmlNode p in node.ChildNodes)
                        {
                            // ActionsList is created only when an Actions element has at least one
                            // child; otherwise it stays null and GetAsXmlElement writes no Actions
                            // element.
                            if (ActionsList == null)
                            {
                                ActionsList = new List<AlertActionInfo>();
                            }
                            AlertActionInfo acinfo = new AlertActionInfo(p as XmlElement);
                            ActionsList.Add(acinfo);
                        }
                        break;
                }
            }
            // здесь в алертах содержатся уже параметры условия. Их нужно сортировать
            if (ParamsList.Count > 1)
            {
                // Sorting by Id makes the stored order independent of file order (e.g. ids 3,1,2
                // become 1,2,3), and Equals and onlyData CopyTo both pair parameters by index.
                ParamsList.Sort((AlertParameter t1, AlertParameter t2) => { return t1.Id.CompareTo(t2.Id); });
            }
            return true;
        }
        /// <summary>
        /// Only XmlException is caught and rethrown as AceException with the alert Id. Created and
        /// OccurTime are written with ToString in the current culture, which LoadXml reads back
        /// with TryParse or Parse.
        /// </summary>
        public XmlElement GetAsXmlElement(XmlDocument doc)
        {
            try
            {
                XmlElement alEl = doc.CreateElement("Alert");
                alEl.SetAttribute("Id", Id.ToString());
                alEl.SetAttribute("Template", TemplateId);
                alEl.SetAttribute("Item", ItemId);
                // A null ClusterCondition is written as an empty string, so after reloading it is
                // "" rather than null, and Equals treats those two as different.
                alEl.SetAttribute("ClusterCondition", ClusterCondition == null ? "" : ClusterCondition);
                alEl.SetAttribute("IsClusterAlert", IsClusterAlert.ToString());
                alEl.SetAttribute("CreateTime", Created.ToString());
                // UpdStatus None, AlertImmediate false and ChecksInterval 0 are not written; on
                // reload their absence leaves whatever values the target instance already has.
                if (UpdStatus != Core.UpdStatus.None)
                {
                    alEl.SetAttribute("UpdStatus", UpdStatus.ToString());
                }
                if (OccurTime != null)
                {
                    alEl.SetAttribute("OccurredTime", OccurTime.ToString());
                }
                if (AlertImmediate)
                {
                    alEl.SetAttribute("AlertImmidate", AlertImmediate.ToString());
                }
                if (ChecksInterval != 0)
                {
                    alEl.SetAttribute("ChecksInterval", ChecksInterval.ToString());
                }
                // A Params element is written whenever ParamsList is non-null, even if it is
                // empty.
                if (ParamsList != null)
                {
                    XmlElement pEls = doc.CreateElement("Params");
                    foreach (AlertParameter p in ParamsList)
                    {
                        pEls.AppendChild(p.GetAsXmlElement(doc));
                    }
                    alEl.AppendChild(pEls);
                }
                if (ActionsList != null)
                {
                    XmlElement aEls = doc.CreateElement("Actions");
                    foreach (AlertActionInfo p in ActionsList)
                    {
                        aEls.AppendChild(p.GetAsXmlElement(doc));
                    }
                    alEl.AppendChild(aEls);
                }

                return alEl;
            }
            catch (XmlException ex)
            {
                throw new AceException(string.Format("Cannot save alert {0}: {1}", Id, ex.Message));
            }
        }
        /// <summary>
        /// The base part, CondVal, Message, ClusterCondition and IsClusterAlert are copied in both
        /// modes; a target that is not an Alert receives only the base part.
        /// </summary>
        public override void CopyTo(AlertBase al, bool onlyData = false)
        {
            base.CopyTo(al);
            Alert a = al as Alert;
            if (a == null)
            {
                return;
            }
            a.CondVal = CondVal;
            a.Message = Message;
            a.ClusterCondition = ClusterCondition;
            a.IsClusterAlert = IsClusterAlert;
            // только данные (время последней проверки и значения)
            if (onlyData)
            {
                if (PrevCellsValues != null && PrevCellsValues.Count > 0)
                {
                    foreach (KeyValuePair<string, object> el in PrevCellsValues)
                    {
                        // Dictionary.Add into the target's existing dictionary throws
                        // ArgumentException if the target already holds one of the keys.
                        a.PrevCellsValues.Add(el.Key, el.Value);
                    }
                }
                // Pairs parameters by index, so the target must have at least as many parameters
                // as this alert, in the same order.
                for (int i = 0; i < ParamsList.Count; ++i)
                {
                    ParamsList[i].CopyTo(a.ParamsList[i]);
                }
            }
            else
            {
                a.TemplateInfo = TemplateInfo;
                a.ValueDistance = ValueDistance;
                a.ChecksInterval = ChecksInterval;
                a.AlertImmediate = AlertImmediate;
                a.NextCheckTime = NextCheckTime;
                // The target gets a new list object, so adding or removing parameters on one alert
                // does not change the other's list.
                a.ParamsList = new List<AlertParameter>(ParamsList);
                // A null source list leaves the target's AndAlertsIds as it was.
                if (AndAlertsIds != null)
                {
                    a.AndAlertsIds = new List<int>(AndAlertsIds);
                }
                a.UpdStatus = UpdStatus;
            }
        }
        // сравнение равенство 2 алертов- используется при обновлении по конфигу
        public override bool Equals(object obj)
        {
            // TemplateInfo, ChecksInterval, AlertImmediate, timing and runtime values are not
            // compared. ParamsList and AndAlertsIds are compared position by position, so ids
            // [1,2] and [2,1] are unequal.
            if (!base.Equals(obj))
            {
                return false;
            }
            Alert other = obj as Alert;
            if (other == null)
            {
                return false;
            }
            if (!ItemId.Equals(other.ItemId))
            {
                return false;
            }

            if (ClusterCondition != other.ClusterCondition)
            {
                return false;
            }
            if (IsClusterAlert != other.IsClusterAlert)
            {
                return false;
            }
            if (ParamsList.Count != other.ParamsList.Count)
            {
                return false;
            }
            for (int i = 0; i < ParamsList.Count; ++i)
            {
                if (!ParamsList[i].Equals(other.ParamsList[i]))
                {
                    return false;
                }
            }
            // A null list and an empty list count as different.
            if ((AndAlertsIds == null) != (other.AndAlertsIds == null))
            {
                return false;
            }
            if (AndAlertsIds != null && other.AndAlertsIds != null)
            {
                if (AndAlertsIds.Count != other.AndAlertsIds.Count)
                {
                    return false;
                }
                for (int i = 0; i < AndAlertsIds.Count; ++i)
                {
                    if (AndAlertsIds[i] != other.AndAlertsIds[i])
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        #region ICloneable Members

        /// <summary>
        /// Because it goes through the copy constructor, the clone's UpdStatus is always None.
        /// </summary>
        public object Clone()
        {
            return new Alert(this);
        }

        #endregion
    }
}
