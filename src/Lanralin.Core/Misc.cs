/*
 * Defines the enums shared by the service contracts and data types: item and search flags, trade
 * stages, user actions, and update and stance states. The [Flags] enums combine bit values with
 * bitwise OR and are tested with AND. Some of their members are predefined groups of others.
 */
using System;
using System.ServiceModel;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    /// <summary>
    /// Group members are unions of single bits. Bond is 0x1E (30), Derivative 0x60 (96) and
    /// HasBSVal 0xF0 (240), so Convertible belongs to both Bond and HasBSVal. Test membership with
    /// (type &amp; ItemType.Bond) != 0 rather than with equality.
    /// </summary>
    [Flags]
    public enum ItemType
    {
        None = 0,

        Stock = 0x0001,
        GovBond = 0x0002,
        Makam = 0x0004,
        ConBond = 0x0008,
        Convertible = 0x0010,
        Bond = GovBond | Makam | ConBond | Convertible, //2+4+8+16

        Option = 0x0020,
        Future = 0x0040,
        Derivative = Option | Future, //32+64      

        Warrant = 0x0080,
 
        HasBSVal = Convertible | Derivative | Warrant, //16+32+64+128

        Currency = 0x0100,
        Index = 0x0200,
        Commodity = 0x0400,
        MutualFund = 0x0800,
        UserDefined = 0x1000,
        Other = 0x2000,
        Unknown = 0x4000,
        ProvidentFund = 0x8000,
        All = 0xffff
    }

    [Flags]
    public enum ItemSearchOptions
    {
        None = 0,
        CaseSensitive =   0x0001,
        SearchChains =    0x0002,
        SearchItems =     0x0004,
        SearchSymbol =    0x0008,
        SearchName =      0x0010,

        All = 0xffff
    }
    
    /// <summary>
    /// All is 0x7F (127) and leaves out Auto, so All | Auto (255) is not equal to All.
    /// </summary>
    [Flags]
    public enum TradeStage
    {
        [EnumMember]
        NONE = 0,
        [EnumMember]
        THEORETIC = 0x0001,
        [EnumMember]
        OPEN = 0x0002,
        [EnumMember]
        TRADE = 0x0004,
        [EnumMember]
        VOLCLOSE = 0x0008,
        [EnumMember]
        CLOSE = 0x0010,
        [EnumMember]
        END = 0x0020,
        [EnumMember]
        BASE = 0x0040,
        [EnumMember]
        Auto = 0x0080,

        [EnumMember]
        All = NONE | THEORETIC | OPEN | TRADE | VOLCLOSE | CLOSE | END | BASE
    }
    
    public enum UserFileType
    {
        Xls,
        Xml
    }

    /// <summary>
    /// Members after None take the next integers, NewGroup 1 through DeleteGroup 7, so reordering
    /// them changes the numeric values clients may send.
    /// </summary>
    public enum UserActionType
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        NewGroup,

        [EnumMember]
        NewElement,
        [EnumMember]
        AddElementToGroup,

        [EnumMember]
        EditGroup,
        [DataMember]
        EditElement,

        [DataMember]
        RemoveElement,

        [DataMember]
        DeleteGroup
    }

    /// <summary>
    /// Because the enum carries DataContract, only members marked EnumMember can be serialized. A
    /// new member without that attribute makes serializing its value fail.
    /// </summary>
    [DataContract(Namespace="")]
    public enum UpdStatus
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        Upd,
        [EnumMember]
        New,
        [EnumMember]
        Del
    }
    [DataContract(Namespace="")]
    public enum StanceType
    {
        [EnumMember]
        None = 0,
		[EnumMember]
        RelativeWithEmphasis,
        [EnumMember]
        Relative,
        [EnumMember]
        AbsoluteWithEmphasis,
        [EnumMember]
        Absolute,
        [EnumMember]
        Lookup
    }
    [DataContract(Namespace="")]
    public enum StanceValue
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        Up,
        [EnumMember]
        Down,
        [EnumMember]
        StrongUp,
        [EnumMember]
        StrongDown
    }
}
