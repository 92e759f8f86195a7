/// C# version core manager, chain, item, field etc
/// API
#region using

using System.Collections.Generic;
using System.Collections.Concurrent;

using System.Xml.Xsl;
using System.Timers;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Security.Cryptography;

#endregion

// lanralin core namespace
namespace Lanralin.Core
{
    // interface
    public interface ICoreBase
    {
        LanralinCoreStatus CoreStatus();
        /// <summary>
        /// contextid and context default to null. The string overload takes ids, the other takes
        /// resolved objects.
        /// </summary>
        object GetData(string userId, string itemid, string fieldid, string contextid = null);
        object GetData(string userId, Item item, Field field, Context context = null);

        ChainNode GetCoreChain(string symbol);
        /// <summary>
        /// user defaults to the empty string, not null.
        /// </summary>
        FieldInfo GetFieldInfo(string field, string user = "");
        ItemInfo GetItemInfo(string symbol, string user = "");
        List<Item> GetAccountItems(string userId, Context context);
        List<Item> GetContextItems(string sid, Context context, bool headers = true);
        bool ClientOnly { get; }
        string Options { get; }
    }
}
