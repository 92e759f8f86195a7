/// C# version Expression
/// implement of parse expressions into symbiotic expression tree linked on object by field,
/// target is to reduce scale of calculation, and parallel calculation last tree to target object,
/// API
#region using

using System.Collections.Generic;
using System.Collections;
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
    // implement interface for a common IComparer
    public interface IExpNodeDataField
    {
        // get field data
        object GetData(Field field); // field of CQL

        // get IComparer by field
        IComparer GetComparer(string field); 
    }
}
