/*
 * Keeps a query over items as a FROM list of elements (items, chains, headers and operators), plus
 * optional SELECT columns, WHERE filter, TOP, SORTBY, CONTEXT, HEADERS and COLLECT clauses. Parse
 * fills these fields from query text, and ToString rebuilds the text; the result is cached in
 * m_Query, which the mutating methods reset to null. Expansion evaluates the element list from
 * left to right into a flat list of items and headers, and caches that list per instance in a
 * static dictionary guarded by a lock. DoFilter, DoCollapse and DoAggregate then run on that list
 * in turn, storing filtered, collapsed and aggregated results that GetResultItems and GetStat read
 * back. In collect mode, a row of column values is recorded each time an item's tracked fields
 * change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;

namespace Lanralin.Core
{
  // Cluster represents a collection of items
  // Clusters can be defined in several ways. The most basic representation of a Cluster
  // is a list of item symbols.
  public class Cluster
  {
    /// <summary>
    /// The FROM clause in written order, with each operator as its own element between operands.
    /// ExpandCluster only reads it, while Reorder may replace it with an expanded list. Parse, Add,
    /// InsertItem, AddRange, the Remove overloads, the Fix methods and JoinClusters write to it.
    /// </summary>
    private List<ClusterElement> m_Elements = new List<ClusterElement>();

    /// <summary>
    /// SELECT columns, in display order. When no collect fields are given, they also supply the
    /// default collect fields, and they fix the column order of every collected row.
    /// </summary>
    private FieldInfoList m_Columns = new FieldInfoList();

    /// <summary>
    /// Parsed WHERE tree. While it is null, DoFilter lets every element through unchanged, but
    /// CheckCondition requires it to be set.
    /// </summary>
    private ExpNode m_Filter = null;

    /// <summary>
    /// Cluster-wide context. Chain and '#' elements that have no context of their own fall back to
    /// it, and the '$&amp;' and '$+' operators return without change while it is null.
    /// </summary>
    private Context m_Context = null;

    /// <summary>
    /// Set by Parse at its start and cleared only when Parse reaches its end, so after a parse
    /// exception it still holds the failed text, which Reload tries again.
    /// </summary>
    private string m_StringToParse;

    /// <summary>
    /// Sort field symbols in priority order. A trailing '-' on an entry means descending, as
    /// written by ParseSort for DESC and by DoFilter for TOP.
    /// </summary>
    private List<string> m_sortFields = new List<string>();

    /// <summary>
    /// Chosen from the TOP, BOTTOM or MIDDLE keyword. In DoFilter only Top reverses the sort
    /// direction; Bottom and Middle sort ascending, and all three then keep the first m_topCount
    /// items of each header section.
    /// </summary>
    public enum TopOperator
    {
      None = 0,
      Top,
      Bottom,
      Middle
    }

    /// <summary>
    /// Together with the count and field below, set by ParseTop, SetTop or JoinClusters and written
    /// back by ToString; None turns the whole TOP step off in DoFilter.
    /// </summary>
    private TopOperator m_topOp = TopOperator.None;
    private int m_topCount = 0;
    private string m_topField;

    // true when the cluster has been expanded
    private bool m_expanded = false;

    /// <summary>
    /// Supplies chains, item and field definitions, account and context items, and data values;
    /// every expansion, filter, aggregate and sort step reads through it.
    /// </summary>
    public ICoreBase Core { get; private set; }

    /// <summary>
    /// Id of user whos query this cluster is. 
    /// </summary>
    public string UserId { get; private set; }

    /// <summary>
    /// Cached query text. Null means stale, and Query or ToString will rebuild it; Clear sets it to
    /// an empty string, which is returned as is.
    /// </summary>
    protected string m_Query = null;


    public static readonly int MaxClusterUpdates = 10000;

    /// <summary>
    /// Words in this set switch DoCollapse and RemoveHeaders behaviour (none, onelevel, footer,
    /// only, nototal, onlytotal, empty). Any other entry that equals a header id makes DoCollapse
    /// show that header collapsed.
    /// </summary>
    private HashSet<string> m_headersOption = new HashSet<string>();

    /// <summary>
    /// AddRange reads it to decide whether plain items may be appended without '+' operators, and
    /// Remove(Item) reads it to delete a matching element directly. CheckIfSimple also counts
    /// headers and footers as simple.
    /// </summary>
    private bool m_simple = true;   // elements consist only from items, no operators, no context

    /// <summary>
    /// Unused starts false for every new instance; the user id is passed to every Core call made on
    /// behalf of this cluster.
    /// </summary>
    public Cluster(ICoreBase core, string userId)
    {
      this.Core = core;
      UserId = userId;
      Unused = false;
    }

    /// <summary>
    /// Creates a cluster with an empty user id, as JoinClusters does.
    /// </summary>
    public Cluster(ICoreBase core) : this(core, "")
    { }


    /// <summary>
    /// Result of the last expansion. While the cluster is expanded, this is the same list object
    /// that is stored in the static cache under this instance.
    /// </summary>
    private List<ClusterElement> m_expandedList = new List<ClusterElement>();

    /// <summary>
    /// Shared expansion cache keyed by Cluster instance. Cluster overrides only ToString here, so
    /// keys compare by reference. Every access outside GetExpandedClusterscount locks the
    /// dictionary itself, and entries leave when Expanded is set false or ClearAllCache runs.
    /// </summary>
    private static Dictionary<Cluster, List<ClusterElement>>
        m_ExpandedClusters = new Dictionary<Cluster, List<ClusterElement>>();

    /// <summary>
    /// Clear all cached expansions
    /// </summary>
    /// <param name="context"></param>
    public static void ClearAllCache(Context context = null)
    {
      // Clusters are chosen and removed from the cache while the dictionary is locked, but they
      // are re-parsed only after the lock is released, so Parse, which locks the cluster, never
      // runs under the global lock.
      List<Cluster> toRemove = new List<Cluster>();
      List<Tuple<Cluster, string>> reparse = new List<Tuple<Cluster, string>>();

      lock (m_ExpandedClusters)
      {
        foreach (Cluster c in m_ExpandedClusters.Keys.ToList())
        {
          // With no context, every cached cluster is reset. With a context, only the clusters that
          // ClusterDependsOnContext selects are reset.
          if (context == null || ClusterDependsOnContext(c, context))
          {
            c.Expanded = false;
            reparse.Add(new Tuple<Cluster, string>(c, c.Query));
            // The query text is read on the line above before this resets it; the Query setter
            // with null only clears the cached text and does not parse.
            c.Query = null;         // forground also needs cache clearing. 
            toRemove.Add(c);
          }
        }

        if (context == null)
        {
          m_ExpandedClusters.Clear();
        }
        else if (toRemove.Count > 0)
        {
          foreach (var x in toRemove)
          {
            m_ExpandedClusters.Remove(x);
          }
        }
      }

      foreach (var r in reparse)
      {
        try
        {
          // Re-parsing rebuilds every clause from the saved text. Parse failures are logged and
          // skipped, so one bad cluster does not stop the others from reloading.
          r.Item1.Parse(r.Item2);
        }
        catch (System.Exception ex)
        {
          Logger.WriteException(ex, "Cluster.ClearAllCache(): Exception parsing cluster " + r.Item2);
        }
      }
    }

    /// <summary>
    /// Returns true when the cluster's own context prints as non-empty text or when any FROM
    /// element carries a context string; the context argument's value is not compared.
    /// </summary>
    private static bool ClusterDependsOnContext(Cluster c, Context context)
    {
      if (c.Context != null && !String.IsNullOrEmpty(c.Context.ToString())) return true;
      foreach (var ce in c.Elements)
      {
        if (!String.IsNullOrEmpty(ce.Context)) return true;
      }
      return false;
    }


    /// <summary>
    /// Chooses the element kind from the runtime type: an ItemInfo flagged as a chain becomes
    /// Chain, an ItemHeader becomes Header with the encoded symbol from GetHeaderSymbol, and
    /// anything else becomes Item. A '+' is placed before it unless the list is empty or already
    /// ends in an operator. Example: [a] plus b gives [a, +, b].
    /// </summary>
    public virtual void Add(Item i)
    {
      ItemInfo iif = i as ItemInfo;
      ItemHeader ihh = i as ItemHeader;

      ClusterElementKind kind = ClusterElementKind.Item;
      string symbol = i.Symbol;
      if (iif != null && iif.IsChain) kind = ClusterElementKind.Chain;
      else if (ihh != null)
      {
        kind = ClusterElementKind.Header;
        symbol = GetHeaderSymbol(ihh);
      }
      AddNeededPlusOp();
      m_Elements.Add(new ClusterElement(symbol, kind, i.GetContextString()));
      m_Query = null;
      this.Expanded = false;
      CheckIfSimple();
    }

    /// <summary>
    /// The element goes in first, and AddNeededPlusOp(index) then puts a '+' at index, in front of
    /// it. Example: [a] inserting c at 1 gives [a, c] and then [a, +, c]. No operator is added at
    /// index 0 or when the element before index is an operator.
    /// </summary>
    public virtual void InsertItem(Item i, int index)
    {
      ItemInfo iif = i as ItemInfo;
      ItemHeader ihh = i as ItemHeader;

      ClusterElementKind kind = ClusterElementKind.Item;
      string symbol = i.Symbol;
      if (iif != null && iif.IsChain) kind = ClusterElementKind.Chain;
      else if (ihh != null)
      {
        kind = ClusterElementKind.Header;
        symbol = GetHeaderSymbol(ihh);
      }
      m_Elements.Insert(index, new ClusterElement(symbol, kind, i.GetContextString()));
      AddNeededPlusOp(index);
      this.Expanded = false;
      CheckIfSimple();
      m_Query = null;
    }


    /// <summary>
    /// Encodes a header as level, then '+' when collapsed or '-' otherwise, then '^symbol^caption'.
    /// Example: level 1, not collapsed, symbol user.2 and caption X give "1-^user.2^X".
    /// </summary>
    public static string GetHeaderSymbol(ItemHeader header)
    {
      // Level + collapsed ? "+" : "-" + "^" + Symbol + "^" + Caption
      // -^account.1^optional caption
      return header.Level.ToString() +
        (header.Collapsed ? "+" : "-") +
        "^" + header.Symbol + "^" + header.Caption;
    }

    /// <summary>
    /// While m_simple holds, non-chain items are appended with no operators between them. The first
    /// chain, or any item added once m_simple is false, switches to operator form with '+' in front
    /// of each later element. Example: on an empty simple cluster, a, b and chainX give [a, b, +,
    /// chainX].
    /// </summary>
    public virtual void AddRange(IEnumerable<Item> ie)
    {
      foreach (Item i in ie)
      {
        ItemInfo iif = i as ItemInfo;
        bool ischain = (iif != null && iif.IsChain);

        string context = null;
        if (i != null && i.Context != null) context = i.Context.ToString();

        // m_simple is not recomputed by CheckIfSimple here; it only goes from true to false in
        // this loop.
        if (!ischain && m_simple)
        {
          // Still simple, no need for anything ellse then items
          m_Elements.Add(new ClusterElement(i.Symbol, ClusterElementKind.Item, context));
        }
        else
        {
          m_simple = false;
          AddNeededPlusOp();
          ClusterElementKind kind = ischain ? ClusterElementKind.Chain : ClusterElementKind.Item;
          m_Elements.Add(new ClusterElement(i.Symbol, kind, context));
          m_Query = null;
        }

      }
      // Expansion and cached query text are reset once after all items are added, even when the
      // input is empty.
      this.Expanded = false;
      m_Query = null;
    }



    /// <summary>
    /// An index of -1 means the end of the list. The method returns without change when the list is
    /// empty, when idx is 0, when idx is past Count, or when the element before idx is already an
    /// operator. Example: with Count 3 and the last element an item, '+' is inserted at 3.
    /// </summary>
    private void AddNeededPlusOp(int idx = -1)
    {
      if (idx == -1) idx = m_Elements.Count; // defaults to end of list
      if (m_Elements.Count == 0 || idx == 0 || m_Elements.Count < idx) return;    // empty or first item
      if (m_Elements[idx - 1].Kind == ClusterElementKind.Operator) return;        // operator alreay there

      m_Elements.Insert(idx, new ClusterElement("+", ClusterElementKind.Operator, null));
    }

    /// <summary>
    ///  true if cluster has been expanded
    /// </summary>
    private bool Expanded
    {
      get { return m_expanded; }
      set
      {
        // Setting false also removes this instance from the static cache, so the next GetAllItems
        // expands again. Setting true does not add a cache entry; ExpandHeaders and CopyItemsFrom
        // do that.
        m_expanded = value;
        if (!value) lock (m_ExpandedClusters) m_ExpandedClusters.Remove(this);
      }
    }

    /// <summary>
    /// true if the cluster has to be refreshed.
    /// </summary>
    public bool NeedRefresh
    {
      // True from construction or the last change until an expansion completes.
      get { return !m_expanded; }
    }

    /// <summary>
    /// Return counts of expanded cluster cache.
    /// </summary>
    /// <returns></returns>
    public static int GetExpandedClusterscount()
    {
      // Reads the count without taking the dictionary lock.
      return m_ExpandedClusters.Count;
    }

    /// <summary>
    /// Returns all visible items in the cluster or subcluster.
    /// </summary>
    /// <returns></returns>
    public List<ClusterElement> GetAllItems()
    {
      // Returns the cached expansion list itself, the same object held in the static cache, so a
      // caller that changes it also changes the cache.
      if (!Expanded)
      {
        ExpandHeaders();
      }
      return m_expandedList;
    }

    /// <summary>
    /// Returns all items in the result of the query
    /// Calculates result if not cached
    /// </summary>
    /// <returns>resulting item symbols</returns>
    public List<ClusterElement> GetResultItems()
    {
      // Priority is collapsed, then filtered, then expanded. The first two lists are replaced only
      // by DoFilter, DoCollapse and CopyItemsFrom; Parse does not clear them.
      if (m_CollapsedList != null)
      {
        return m_CollapsedList;
      }

      if (m_FilteredList != null)
      {
        return m_FilteredList;
      }

      if (!Expanded)
      {
        ExpandHeaders();
      }

      return m_expandedList;
    }

    public bool Done
    {
      get
      {
        // True only after DoCollapse has produced a list, DoAggregate has run since the last
        // Parse, and the last DoFilter met no NIC result.
        return m_CollapsedList != null ? (m_AggDone && !m_FilterHasNIC) : false;
      }
    }

    private void ExpandHeaders()
    {
      // Double-checked under the instance lock: a concurrent caller that waited finds Expanded
      // true and returns. The instance lock is always taken before the dictionary lock.
      lock (this)
      {
        if (Expanded)
          return;
        m_expandedList = null;
        lock (m_ExpandedClusters)
        {
          m_ExpandedClusters.TryGetValue(this, out m_expandedList);
        }
        // A cache miss expands from m_Elements and strips headers according to the options; the
        // result is then stored for this instance.
        if (m_expandedList == null)
        {
          m_expandedList = ExpandCluster();
          m_expandedList = RemoveHeaders(m_expandedList);
          lock (m_ExpandedClusters)
          {
            m_ExpandedClusters[this] = m_expandedList;
          }
        }
        Expanded = true;
      }
    }

    /// <summary>
    /// Removes headers according to the "none" and "onelevel" header options
    /// </summary>
    /// <param name="inList"></param>
    /// <returns></returns>
    private List<ClusterElement> RemoveHeaders(List<ClusterElement> inList)
    {
      // Works only with the "none" or "onelevel" option, and returns the input list itself
      // otherwise. Items are always kept, while chains and footers are dropped in both modes.
      bool noneOption = m_headersOption.Contains("none");
      bool oneLevelOption = m_headersOption.Contains("onelevel");
      if (!noneOption && !oneLevelOption) return inList;

      List<ClusterElement> l = new List<ClusterElement>();

      // Does not take chain items into account, only actual headers..
      foreach (ClusterElement ce in inList)
      {
        if (ce.Kind == ClusterElementKind.Item) l.Add(ce);
        // Under onelevel, a header that directly follows a kept header replaces it, so only the
        // last of consecutive headers survives. Example: [H1, H2, a, H3, b] gives [H2, a, H3, b].
        if (!noneOption && ce.Kind == ClusterElementKind.Header)
        {
          if (l.Count > 0 && l[l.Count - 1].Kind == ClusterElementKind.Header)
          {
            l.RemoveAt(l.Count - 1);
          }
          l.Add(ce);
        }
      }

      return l;
    }

    // expand cluster iteratively, doing one operator at a time
    private List<ClusterElement> ExpandCluster()
    {
      // Operators are evaluated left to right with no precedence: a + b & c is (a + b) & c. The
      // first operand becomes the accumulator when the first operator is met, and each later
      // binary operator applies when the next operator or the end is reached. A unary operator
      // applies to the accumulator alone, so elements between it and the next operator are not
      // used.
      List<ClusterElement> l = null;             // current "accumulator"
      List<ClusterElement> localL = new List<ClusterElement>(); // accumulates argument until we reach next operator
      ClusterOperator currentOp = ClusterOperator.None;

      // Counter that gives each chain, explicit header and '#' account header its own numeric
      // suffix, starting at 1. Remove(ItemHeader) counts chains and headers in the same order to
      // find a header by its number.
      int hcnt = 1;
      foreach (ClusterElement ce in m_Elements)
      {
        if (ce.Kind == ClusterElementKind.Operator)
        {
          // we reached an operator - apply last operation, and start collecting arguments until next operatir
          ClusterOperator nextOp = GetOp(ce.Symbol);
          if (currentOp == ClusterOperator.None)
          {
            // Everything collected before the first operator becomes the accumulator. localL is
            // replaced right after, so the two lists are never shared.
            l = localL;
          }
          // The operator applied here is the previous one; the operator just read is stored and
          // waits for its right-hand operand.
          if (IsUnaryOp(currentOp)) ApplyClusterOp(l, currentOp);
          else if (currentOp != ClusterOperator.None)
            ApplyClusterOp(l, localL, currentOp);
          currentOp = nextOp;
          localL = new List<ClusterElement>();
        }
        else if (ce.Kind == ClusterElementKind.Chain)
        {
          // we reached a chain or related symbol - apply chain, and continue collecting until next operator
          string ceContext = ce.Context;
          // An element's own context wins; otherwise the cluster context is used. The context may
          // stay null when neither is set.
          if (String.IsNullOrEmpty(ceContext) && m_Context != null) ceContext = m_Context.ToString();

          // The '#' symbol expands to the account items of the context through ConvertContext; a
          // null context adds nothing.
          if (ce.Symbol == "#")
          {
            localL.AddRange(ConvertContext(ceContext, ref hcnt));
          }
          else
          {
            ChainNode chain = Core.GetCoreChain(ce.Symbol);
            List<ClusterElement> chainElements = ConvertChain(chain, 1, hcnt++, ceContext);
            if (chainElements != null && chainElements.Count > 0)
            {
              // When the collected operand already ends with a header, the chain's leading header
              // is dropped so that two headers never stand next to each other.
              if (localL.Count > 0
                && localL[localL.Count - 1].Kind == ClusterElementKind.Header
                && chainElements[0].Kind == ClusterElementKind.Header)
              {
                chainElements.RemoveAt(0);
              }
              localL.AddRange(chainElements);
            }
          }
        }
        else if (ce.Kind == ClusterElementKind.Header)
        {
          // An explicit header is rebuilt as level, '-', symbol with '.' and the counter, then
          // caption, so any collapse flag in the text is dropped. Example: level 2, symbol grp,
          // caption Cap and counter 3 give "2-^grp.3^Cap".
          ItemHeader header = new ItemHeader(ce.Symbol);
          localL.Add(new ClusterElement(
            header.Level + "-^" + header.Symbol + "." + hcnt++ + "^" + header.Caption,
            ClusterElementKind.Header,
            header.GetContextString()));

        }
        else
        {
          localL.Add(ce);
        }
      }

      // No operator took effect. A FROM with no operators returns its collected elements. When l
      // was set, the last operator symbol was one GetOp does not know, and the cluster is
      // rejected.
      if (currentOp == ClusterOperator.None)
      {
        if (l != null)
          throw new AceException("badly formed clusterItem: " + UserId + " " + ToString());
        return localL;
      }

      if (IsUnaryOp(currentOp))
        ApplyClusterOp(l, currentOp);
      else
        ApplyClusterOp(l, localL, currentOp);

      return l;
    }

    /// <summary>
    /// These three operators take only the accumulated left side; every other operator needs a
    /// right-hand operand.
    /// </summary>
    public static bool IsUnaryOp(ClusterOperator op)
    {
      return op == ClusterOperator.ContextIntersect ||
        op == ClusterOperator.ContextUnion ||
        op == ClusterOperator.UnaryUnique;
    }

    private List<ClusterElement> ConvertContext(string context, ref int headCount)
    {
      // Fetches the user's context items from Core. Each header gets a fresh id of the form
      // "account." plus the running counter, and the header object returned by Core is changed in
      // the process. Null entries are skipped.
      var res = new List<ClusterElement>();
      if (context == null) return res;
      var items = Core.GetContextItems(UserId, new Context(context), true);
      foreach (Item i in items)
      {
        if (i != null)
        {
          ClusterElement ce;
          ItemHeader ih = i as ItemHeader;
          if (ih != null)
          {
            ih.Symbol = "account." + (headCount++);  // All account headers with unique name
            ce = new ClusterElement(string.Format("{0}{1}^{2}^{3}", ih.Level,
              ih.Collapsed ? "+" : "-", ih.Symbol, ih.Caption), ClusterElementKind.Header, null);
          }
          else
          {
            ce = new ClusterElement(i.Symbol, ClusterElementKind.Item, null);
          }

          // Each element keeps its item's own context when it has one; otherwise it takes the
          // context passed in.
          ce.Context = i.Context != null ? i.Context.ToString() : context;    // global context or item context 
          res.Add(ce);
        }
      }
      return res;
    }

    private List<ClusterElement> ConvertChain(ChainNode chain, int level, int headCount, string context = null)
    {
      // A null chain or one with no content yields null, and the caller then adds nothing.
      if (chain == null
        || chain.Content == null || chain.Content.Length == 0)
      {
        return null;
      }

      List<ClusterElement> l = new List<ClusterElement>();
      // A context passed down from a parent chain or the element wins over the chain's own, and
      // every child element inherits the one chosen here.
      if (context == null)
        context = chain.GetContextString();
      // Header symbol is level, '-', chain symbol, '.' and headCount, followed by '^' and the
      // chain name. Example: chain X named N at level 1 with headCount 2 gives "1-^X.2^N".
      string symbol = level + "-^" + chain.Symbol + "." + headCount;

      ClusterElement header = new ClusterElement(symbol + "^" + chain.Name, ClusterElementKind.Header, context);
      l.Add(header);

      foreach (ItemInfo ii in chain.Content)
      {
        if (ii == null)
        {
          throw new AceException("badly formed chain");
        }
        if (ii.IsChain)
        {
          // Nested chains go one level deeper but reuse the same headCount, so inner headers share
          // the outer chain's suffix.
          List<ClusterElement> innerChain = ConvertChain(ii as ChainNode, level + 1, headCount, context);
          if (innerChain != null)
            l.AddRange(innerChain);
        }
        else
        {
          l.Add(new ClusterElement(ii.Symbol, ClusterElementKind.Item, context));
        }
      }
      return l;
    }


    /// <summary>
    /// Applyy current operator
    /// </summary>
    /// <param name="lhs"></param>
    /// <param name="rhs"></param>
    /// <param name="op"></param>
    private void ApplyClusterOp(List<ClusterElement> lhs,
      List<ClusterElement> rhs, ClusterOperator op)
    {
      // Changes lhs in place, and ExpandCluster keeps it as the accumulator. In h only the
      // presence of a symbol matters; the stored index is not read.
      Dictionary<string, int> h = new Dictionary<string, int>();
      int dst = 0;
      switch (op)
      {

        // Plain concatenation: repeated symbols and headers all stay.
        case ClusterOperator.Add:  // union with duplicates
          lhs.AddRange(rhs);
          break;
        // A header with a fixed caption and rhs's first context is added when rhs does not already
        // begin with a header, so the joined list always opens a section.
        case ClusterOperator.Join:   // List join 
          if (rhs.Count > 0 && rhs[0].Kind != ClusterElementKind.Header)
            lhs.Add(new ClusterElement("רשימה פרטית",
              ClusterElementKind.Header, rhs[0].Context));
          lhs.AddRange(rhs);
          break;
        // Only lhs symbols go into h, so an rhs element is skipped when lhs has its symbol, but
        // repeats inside rhs are all added.
        case ClusterOperator.Unique: // union with no duplicates
          for (int i = 0; i < lhs.Count; i++)
          {
            h[lhs[i].Symbol] = i;
          }
          foreach (ClusterElement s in rhs)
          {
            // symbol is inclusive even if header...
            if (!h.ContainsKey(s.Symbol))
              lhs.Add(s);
          }
          break;
        // Each symbol listed in rhs removes at most one lhs element, the last one with that
        // symbol, and headers count too. Example: [a, b, a] - [a] gives [a, b].
        case ClusterOperator.Subtract: // difference operator inserts symbol if not found in second cluster
          for (int i = 0; i < rhs.Count; i++)
          {
            // Dictionary assignment throws only for a null key, so an rhs element with a null
            // symbol is logged and ignored.
            try
            {
              h[rhs[i].Symbol] = i;
            }
            catch (Exception ex) { Logger.WriteException(ex); }
          }


          // Stops early once every rhs symbol has removed a match.
          for (int i = lhs.Count - 1; (h.Count > 0 && i >= 0); i--)
          {
            if (h.ContainsKey(lhs[i].Symbol))
            {
              h.Remove(lhs[i].Symbol);
              lhs[i] = null;
            }
          }
          // Compacts the non-null entries forward in order, and the tail is trimmed below.
          for (int i = 0; i < lhs.Count; i++)
          {
            if (lhs[i] != null)
            {
              lhs[dst++] = lhs[i];
            }
          }
          lhs.RemoveRange(dst, lhs.Count - dst);
          break;
        case ClusterOperator.Intersect:   //  intersection operator
          for (int i = 0; i < rhs.Count; i++)
          {
            h[rhs[i].Symbol] = i;
          }
          // Keeps lhs order. Headers always survive, and items survive when rhs has their symbol.
          // Example: [H, a, b] & [b] gives [H, b].
          for (int i = 0; i < lhs.Count; i++)
          {
            // symbol is inclusive if found in both - header also inclusive
            if (lhs[i].Kind == ClusterElementKind.Header || h.ContainsKey(lhs[i].Symbol))
            {
              if (dst != i)
              {
                lhs[dst++] = lhs[i];
              }
              else
              {
                dst++;
              }
            }
          }
          lhs.RemoveRange(dst, lhs.Count - dst);
          break;

        // sort operator - reorder items of first cluster according to order of sencond cluster
        case ClusterOperator.Reorder:
          // For each adjacent pair in rhs found out of order in lhs, the second is moved to just
          // after the first, with the elements in between shifted left. Example: lhs [b, x, a] and
          // rhs [a, b] give [x, a, b]. Positions come from ClusterElement equality, and a single
          // pass only fixes adjacent pairs.
          for (int i = 0; i < rhs.Count - 1; i++)
          {
            int s = lhs.IndexOf(rhs[i]);
            int d = lhs.IndexOf(rhs[i + 1]);
            if (s != -1 && d != -1 && s > d)
            {
              ClusterElement it = lhs[d];
              for (int r = d; r < s; r++)
              {
                lhs[r] = lhs[r + 1];
              }
              lhs[s] = it;
            }
          }
          break;
        // Open and Close, the parenthesis operators from GetOp, also land here, as does any
        // unknown symbol, so parentheses in FROM end in an exception at expansion.
        case ClusterOperator.None:
        default:
          throw new AceException("ClusterOperator unsupported: " + op.ToString());
      }
    }

    private void ApplyClusterOp(List<ClusterElement> lhs, ClusterOperator op)
    {

      switch (op)
      {

        // Headers and other non-items are always kept, even when repeated; an item is dropped when
        // an equal element was already kept. Example: [H, a, H, a] gives [H, a, H].
        case ClusterOperator.UnaryUnique:
          // Membership uses ClusterElement's own equality and hash code.
          HashSet<ClusterElement> h = new HashSet<ClusterElement>();
          int dst = 0;
          for (int i = 0; i < lhs.Count; i++)
          {
            // headers can repeat in cluster, "!Unique" should
            // keep repeating headers but remove any duplicate items
            if (lhs[i].Kind != ClusterElementKind.Item || !h.Contains(lhs[i]))
            {
              h.Add(lhs[i]);
              if (dst != i)
              {
                lhs[dst++] = lhs[i];
              }
              else
              {
                dst++;
              }
            }
          }

          lhs.RemoveRange(dst, lhs.Count - dst);
          break;

        case ClusterOperator.ContextIntersect:
          {
            // Keeps headers and the items whose symbols are among the context's account items,
            // through the Intersect case.
            if (m_Context == null) return;
            List<ClusterElement> l = GetContextItems();
            ApplyClusterOp(lhs, l, ClusterOperator.Intersect);
          }
          break;

        // Appends a level-1 header with id context.1, then the account items. Nothing is added
        // when the context is null or has no account items.
        case ClusterOperator.ContextUnion:
          {
            if (m_Context == null) return;
            List<ClusterElement> l = GetContextItems();
            if (l != null)
            {
              if (l.Count == 0) return;
              string symbol = "1-^context.1";
              ClusterElement ce = new ClusterElement(symbol + "^ניירות בחשבון", ClusterElementKind.Header, this.Context != null ? this.Context.ToString() : null);
              l.Insert(0, ce);
              ApplyClusterOp(lhs, l, ClusterOperator.Add);
            }
          }
          break;
        default:
          throw new AceException("Unary ClusterOperator unsupported: " + op.ToString());
      }
    }

    private List<ClusterElement> GetContextItems()
    {
      // A null list from Core counts as empty, null entries are skipped, and every element is
      // tagged with the cluster context.
      List<ClusterElement> l = new List<ClusterElement>();
      if (this.m_Context == null) return l;
      List<Item> items = Core.GetAccountItems(this.UserId, this.m_Context);
      if (items == null) items = new List<Item>();
      foreach (Item s in items)
      {
        if (s != null)
        {
          l.Add(new ClusterElement(s.Symbol, ClusterElementKind.Item, m_Context != null ? m_Context.ToString() : null));
        }
      }
      return l;
    }

    /// <summary>
    /// Check if clusterItem is itemOnly
    /// </summary>
    private void CheckIfSimple()
    {

      // Any cluster context makes the cluster non-simple. Otherwise the first chain or operator
      // element, or any kind without a case below, clears the flag; items, headers and footers
      // keep it.
      if (m_Context != null)
      {
        m_simple = false;
        return;
      }
      m_simple = true;
      for (int i = 0; i < this.m_Elements.Count; i++)
      {
        switch (m_Elements[i].Kind)
        {
          case ClusterElementKind.Item: continue;  // Nothing to do here
          case ClusterElementKind.Chain: break; // chain means more than a simple list
          case ClusterElementKind.Operator: break; // anything but expand
          case ClusterElementKind.Header: continue; // null is also ok
          case ClusterElementKind.Footer: continue;    // also ok
        }
        // not simple
        m_simple = false;
        return;
      }
    }


    private void FixCluster()
    {
      // Leading operators are removed one by one until the list starts with an operand. Then at
      // most one trailing header and one trailing binary operator are removed, and simplicity is
      // recomputed. Example: [-, a, +, b] gives [+, b] and then [b].
      do
      {
      } while (FixBeginSubtract());

      FixTrailingOthersHeader();
      FixTrailingOperator();
      CheckIfSimple();
    }


    private bool FixBeginSubtract()
    {
      // Returns true whenever it removed something, so FixCluster's loop checks the new first
      // element again.
      if (m_Elements.Count == 0 || m_Elements[0].Kind != ClusterElementKind.Operator) return false;
      bool subtract = m_Elements[0].Symbol == "-";
      // A leading '-' has nothing to subtract from, so the operand after it goes too; a leading
      // operator of another kind is dropped alone.
      m_Elements.RemoveAt(0);
      // nothing to subtract from: the subtracted element goes too
      if (subtract && m_Elements.Count > 0 && m_Elements[0].Kind != ClusterElementKind.Operator) m_Elements.RemoveAt(0);
      return true;
    }

    private void FixTrailingOthersHeader()
    {
      int last = m_Elements.Count - 1;
      // A header with nothing after it would open an empty section.
      if (last >= 0 && m_Elements[last].Kind == ClusterElementKind.Header) m_Elements.RemoveAt(last);
    }

    private void FixTrailingOperator()
    {
      // A trailing binary operator has no right-hand operand, so it is dropped; unary ones stay.
      int last = m_Elements.Count - 1;
      // a unary operator applies to what stands before it, so it may end the cluster
      if (last >= 0 && m_Elements[last].Kind == ClusterElementKind.Operator && !IsUnaryOp(GetOp(m_Elements[last].Symbol)))
        m_Elements.RemoveAt(last);
    }

    /// <summary>
    /// Removes an item from the cluster, or subtracts it if it cannot be removed directly
    /// </summary>
    /// <param name="item"></param>
    public void Remove(Item item)
    {
      // Expansion and cached text are reset before searching, even when nothing ends up removed.
      this.Expanded = false;
      m_Query = null;

      // Direct removal is allowed only where the element is added by '+', at position 0 or right
      // after a '+'; the '+' goes with it. Example: [a, +, b, -, c] removing b gives [a, -, c].
      // Removing a at 0 leaves a leading '+', which FixCluster strips.
      for (int i = 0; i < m_Elements.Count; i++)
      {
        if (m_Elements[i].Symbol != item.Symbol) continue;
        if (i == 0 || (m_Elements[i - 1].Kind == ClusterElementKind.Operator && m_Elements[i - 1].Symbol == "+"))
        {
          m_Elements.RemoveAt(i);
          if (i > 0) m_Elements.RemoveAt(i - 1);
          FixCluster();
          return;
        }
      }

      // A simple list has no operators, so the first element with that symbol is deleted. This
      // path neither runs FixCluster nor recomputes simplicity.
      if (m_simple)
      {
        for (int i = 0; i < m_Elements.Count; i++)
        {
          if (m_Elements[i].Symbol == item.Symbol)
          {
            m_Elements.RemoveAt(i);
            return;
          }
        }
        return;
      }

      // Otherwise the item is cancelled by appending "- symbol", as a chain when Core knows the
      // symbol as a chain, so the earlier occurrence stays in m_Elements.
      m_Elements.Add(new ClusterElement("-", ClusterElementKind.Operator, null));
      ClusterElementKind kind = ClusterElementKind.Item;
      if (Core.GetCoreChain(item.Symbol) != null) kind = ClusterElementKind.Chain;
      m_Elements.Add(new ClusterElement(item.Symbol, kind, null));
    }

    /// <summary>
    /// Removes a user header (and optionally the items below it)
    /// </summary>
    /// <param name="header"></param>
    /// <param name="removeChildren"></param>
    public void Remove(ItemHeader header, bool removeChildren)
    {
      int headerNumber = 0;
      // Only headers that pass the user-header test on this line are handled; a null header or any
      // other symbol leaves the cluster unchanged. headerNumber then comes from the matched
      // symbol.
      if (header == null || header.Symbol != "^user\\.(\\d+)$".R()) return;

      m_Query = null;
      headerNumber = int.Parse(rx.D1);

      List<int> toRemove = new List<int>();
      int start = -1;
      int headCount = 1;
      // Counts chains and headers from 1 in element order, as ExpandCluster's counter does, to
      // find the header with that number. A caption mismatch returns without removing anything.
      for (int i = 0; i < m_Elements.Count; i++)
      {
        ClusterElement el = m_Elements[i];
        if (el.Kind == ClusterElementKind.Chain)
        {
          headCount++;
        }
        else if (el.Kind == ClusterElementKind.Header)
        {
          if (headCount++ == headerNumber)
          {
            ItemHeader ih = new ItemHeader(el.Symbol);
            if (ih.Caption != header.Caption) return;
            start = i;
            toRemove.Add(i);
            break;
          }
        }
      }

      // With removeChildren, the items and '+' operators that directly follow the header are
      // gathered as well, up to the first element of another kind.
      if (start >= 0 && removeChildren)
      {
        for (int i = start + 1; i < m_Elements.Count; i++)
        {
          ClusterElement el = m_Elements[i];
          if (el.Kind != ClusterElementKind.Item
            && (el.Kind != ClusterElementKind.Operator || el.Symbol != "+"))
            break;
          toRemove.Add(i);
        }
      }

      // The removed indexes are consecutive from start, so removing at start once per entry
      // deletes them all. Example: [H1, a, +, b, -, c] with header 1 and children leaves [-, c],
      // and FixCluster then empties it. Expanded is reset only when something is removed.
      foreach (int idx in toRemove)
      {
        m_Elements.RemoveAt(start);
        this.Expanded = false;
      }
      FixCluster();
    }

    /// <summary>
    /// Reorders cluster items according to the given order
    /// </summary>
    /// <param name="items"></param>
    public void Reorder(IEnumerable<Item> items)
    {
      // m_simple is forced off and not recomputed, even when the expansion below leaves only
      // items.
      this.Expanded = false;
      m_Query = null;
      m_simple = false;

      bool canExpand = true;
      int reorderIndex = -1;
      // reorderIndex ends at the last '<' that is followed only by items, so a reorder from an
      // earlier call is found and replaced; any later non-item resets it.
      for (int i = 0; i < m_Elements.Count; i++)
      {
        ClusterElement el = m_Elements[i];
        if (el.Kind == ClusterElementKind.Operator && el.Symbol == "<")
        {
          reorderIndex = i;
        }
        else if (el.Kind != ClusterElementKind.Item)
        {
          reorderIndex = -1;
        }

        // canExpand stays true only when all elements are items, headers, footers, or operators
        // that pass the symbol test in the check.
        if (el.Kind != ClusterElementKind.Item
          && el.Kind != ClusterElementKind.Header
          && el.Kind != ClusterElementKind.Footer)
        {
          if (el.Kind != ClusterElementKind.Operator || !(el.Symbol == "^[+<]$".R()))
            canExpand = false;
        }
      }

      // replace previous reorder
      if (reorderIndex >= 0)
      {
        // Cuts the earlier "< items" tail so that reorders do not pile up.
        m_Elements.RemoveRange(reorderIndex, m_Elements.Count - reorderIndex);
      }

      m_Elements.Add(new ClusterElement("<", ClusterElementKind.Operator, null));
      foreach (Item i in items)
      {
        m_Elements.Add(new ClusterElement(i.Symbol, ClusterElementKind.Item, null));
      }

      // When expansion is allowed, the FROM list is replaced by its expanded result, so the new
      // order is written in as plain elements and the operators disappear.
      if (canExpand)
      {
        m_Elements = ExpandCluster();
      }
      // Sort fields are cleared, so SortItems leaves the new manual order unchanged in DoFilter.
      m_sortFields.Clear();
    }

    private static string OpToString(ClusterOperator op)
    {
      // Inverse of GetOp for the known operators; any other value gives "???".
      switch (op)
      {
        case ClusterOperator.Add: return "+";
        case ClusterOperator.Join: return "/";
        case ClusterOperator.Subtract: return "-";
        case ClusterOperator.Intersect: return "&";
        case ClusterOperator.Reorder: return "<";
        case ClusterOperator.Unique: return "*";
        case ClusterOperator.UnaryUnique: return "!";
        case ClusterOperator.Open: return "(";
        case ClusterOperator.Close: return ")";
        case ClusterOperator.ContextIntersect: return "$&";
        case ClusterOperator.ContextUnion: return "$+";

        default: return "???";
      }
    }

    private static ClusterOperator GetOp(string s)
    {
      // Unknown text maps to None, which ExpandCluster treats as a malformed cluster when it is
      // the last operator.
      switch (s)
      {
        case "+": return ClusterOperator.Add;
        case "/": return ClusterOperator.Join;
        case "-": return ClusterOperator.Subtract;
        case "&": return ClusterOperator.Intersect;
        case "<": return ClusterOperator.Reorder;
        case "*": return ClusterOperator.Unique;
        case "!": return ClusterOperator.UnaryUnique;
        case "(": return ClusterOperator.Open;
        case ")": return ClusterOperator.Close;
        case "$&": return ClusterOperator.ContextIntersect;
        case "$+": return ClusterOperator.ContextUnion;
        default: return ClusterOperator.None;
      }
    }

    // header symbol format:
    // [level(0-9)[-+]]^[symbol]^[caption]

    internal void AddOp(string s)
    {
      // Appends the operator text as given, with no check; ParseFrom sends every operator token of
      // the FROM clause here.
      m_Elements.Add(new ClusterElement(s, ClusterElementKind.Operator, null));
      m_Query = null;
      this.Expanded = false;
      CheckIfSimple();
    }

    internal void AddItem(string s, string context)
    {
      // Kind starts as Item; '#' always becomes a Chain that expands to account items, and other
      // symbols become Chain when Core reports them as a chain for this user.
      ClusterElement el = new ClusterElement(s, ClusterElementKind.Item, context);

      if (s == "#")   // account cluster
      {
        el.Kind = ClusterElementKind.Chain;
      }
      else
      {
        ItemInfo ii = Core.GetItemInfo(s, UserId);
        if (ii != null && ii.IsChain)
        {
          el.Kind = ClusterElementKind.Chain;
        }
      }
      m_Elements.Add(el);
      m_Query = null;
      this.Expanded = false;
      CheckIfSimple();
    }

    internal void AddHeader(string s)
    {
      // The text is stored as the header symbol unchanged; ExpandCluster later reads it through
      // ItemHeader and rewrites it with a counter.
      m_Elements.Add(new ClusterElement(s, ClusterElementKind.Header, null));
      m_Query = null;
      this.Expanded = false;
      CheckIfSimple();
    }

    // *************** where parsing

    public static bool Op2HigherPrec(string op1, string op2)
    {
      // Returns true when op1's level is at most op2's, meaning the stacked op2 must be reduced
      // before op1 is pushed, so equal levels associate to the left. Example: incoming '+' (9)
      // against stacked '*' (10) reduces a*b first. An operator missing from OpLevel throws
      // KeyNotFoundException.
      return OpLevel[op1] <= OpLevel[op2];
    }

    /// <summary>
    /// Parses a WHERE expression into an expression tree
    /// </summary>
    /// <param name="lex"></param>
    /// <returns></returns>
    public static ExpNode ParseWhere(FCLexer lex)
    {
      // Shift-reduce parser. Operand nodes and operator texts sit on two stacks, while shape
      // mirrors the stack contents as 'n' (operand), '#' (operator) and '(' (open parenthesis),
      // which tells binary from unary and bounds reduction at a parenthesis.
      Stack<ExpNode> operands = new Stack<ExpNode>();
      Stack<string> operators = new Stack<string>();
      // shape of the parsed expression: 'n' operand, '#' operator, '(' open paranthesis
      StringBuilder shape = new StringBuilder();

      while (true)
      {
        FCToken tok = lex.NextToken();
        string op = tok.Token;
        FCTokenKind kind = tok.TokenKind;
        // A keyword such as ORDER-style clause words ends the expression: it is pushed back for
        // Parse and handled as end of input.
        if (kind == FCTokenKind.Keyword)
        {
          lex.PushBack(tok);
          op = "";
          kind = FCTokenKind.EOF;
        }

        // Any token that is neither an operator nor the end is an operand. An identifier is
        // re-read as a field with an optional context, and every operand adds 'n' to shape.
        if (kind != FCTokenKind.Op && kind != FCTokenKind.EOF)
        {
          switch (tok.TokenKind)
          {
            case FCTokenKind.Id:
              lex.PushBack(tok);
              Field field = ParseField(lex);
              operands.Push(new ExpNode(field));
              break;
            case FCTokenKind.Int:
              // Integer literals are stored as double constants.
              operands.Push(new ExpNode((double)(int)tok.Value));
              break;
            case FCTokenKind.Double:
              operands.Push(new ExpNode((double)tok.Value));
              break;
            case FCTokenKind.String:
              operands.Push(new ExpNode((string)tok.Value));
              break;
            case FCTokenKind.DateTime:
              operands.Push(new ExpNode((DateTime)tok.Value));
              break;
          }
          shape.Append('n');
          continue;
        }

        // reduce while previous operator has higher precedence
        while (shape.ToString().EndsWith("#n") && Op2HigherPrec(op, operators.Peek()))
        {
          string oper = operators.Pop();
          ExpNode left = null;
          ExpNode right = operands.Pop();
          // When the symbol before '#' is not 'n', the operator has no left operand and is unary;
          // its single operand is kept in left.
          if (shape.Length < 3 || shape[shape.Length - 3] != 'n')
          {
            left = right;
            right = null;
          }
          else
          {
            left = operands.Pop();
          }

          // 'not' may only be unary, and only '-' and 'not' may be unary.
          if (right != null && oper == "not")
            throw new Exception("Illegal binary NOT operator ");
          if (right == null && oper != "-" && oper != "not")
            throw new Exception("Illegal unary operator '" + oper + "'");
          // The right side of in/notin must be a ',' node, built by the comma operator at level 1,
          // for example "x in 1, 2".
          if (oper == "in" || oper == "notin")
          {
            if (right.Kind != FilterOp.Operator || right.Value as string != ",")
              throw new Exception("illegal in range operator");
          }

          // A unary minus on a constant is folded into the constant itself. Example: "-5" becomes
          // the constant -5.0.
          if (FixUnary(oper, left, right))
          {
            operands.Push(left);
          }
          else
          {
            operands.Push(new ExpNode(oper, left, right));
          }

          // A binary reduction turns "n#n" into "n". A unary one removes "#n" and appends 'n'
          // back, so the result is always one operand.
          shape.Length -= 2;
          if (right == null) shape.Append('n');
        }

        if (kind == FCTokenKind.EOF)
          break;

        // ')' reduced everything back to the matching '(' on its level-0 pass, so "(n" must
        // remain; it becomes a single operand.
        if (op == ")")
        {
          if (!shape.ToString().EndsWith("(n"))
            throw new Exception("illegal unmatched closing paranthesis");
          shape.Length -= 2;
          shape.Append('n');
        }
        else if (op == "(")
        {
          // '(' is recorded in shape only, and the check for "#n" cannot reduce across it.
          shape.Append(op);
        }
        else
        {
          shape.Append('#');
          operators.Push(op);
        }
      }

      // A complete expression leaves exactly one operand in shape and on the stack.
      if (shape.ToString() != "n")
        throw new Exception("badly formed expression");
      if (operands.Count != 1 || operators.Count != 0)
        throw new Exception("internal parse error");
      return operands.Peek();
    }

    /// <summary>
    /// Applies unary minus directly to a constant
    /// </summary>
    public static bool FixUnary(string nextop, ExpNode op1, ExpNode op2)
    {
      // Folds only a unary '-' (op2 null) applied to a constant that holds a double or an int;
      // every other case returns false and a normal node is built.
      if (nextop != "-" || op2 != null || op1.Kind != FilterOp.Const) return false;
      if (op1.Value is double)
      {
        op1.Value = -(double)op1.Value;
        return true;
      }
      if (op1.Value is int)
      {
        op1.Value = -(int)op1.Value;
        return true;
      }
      return false;
    }

    // *************** collecting values

    private List<Tuple<string, List<object>>> m_CollectedValues = null;
    /// <summary>
    /// Sorted copy of the collected rows made by DoFilter. While set, readers see it instead of the
    /// raw rows.
    /// </summary>
    private List<Tuple<string, List<object>>> m_CollectedFilteredValues = null;
    /// <summary>
    /// Fields whose values are compared to decide whether an item gets a new row. An empty list is
    /// filled from the columns on the first CollectData.
    /// </summary>
    private List<string> m_CollectFields = null;
    /// <summary>
    /// Last tracked-field values per item symbol, used to detect changes and read by
    /// GetLastCollectedValue.
    /// </summary>
    private ConcurrentDictionary<string, List<object>>
      m_PrevCollectedItems = new ConcurrentDictionary<string, List<object>>();

    public bool IsCollecting
    {
      // Collecting is on exactly while the raw row list exists; Parse creates it only for a
      // COLLECT clause.
      get { return m_CollectedValues != null; }
    }

    private List<Tuple<string, List<object>>> CollectedValues
    {
      get
      {
        // Readers prefer the sorted view when DoFilter made one.
        if (m_CollectedFilteredValues != null) return m_CollectedFilteredValues;
        return m_CollectedValues;
      }
    }



    /// <summary>
    /// Report collected result data 
    /// </summary>
    /// <param name="row"></param>
    /// <param name="col"></param>
    /// <returns></returns>
    public object GetCollectedData(int row, int col)
    {
      // Any missing list, row past the end or column past a row's length returns
      // CoreResult.NotAvailable instead of throwing.
      var listI = CollectedValues;
      if (listI == null) return CoreResult.NotAvailable;
      if (listI.Count <= row)
      {
        return CoreResult.NotAvailable;
      }
      var itemLst = listI[row].Item2;

      if (itemLst == null || itemLst.Count <= col)
      {
        return CoreResult.NotAvailable;
      }

      return itemLst[col];
    }


    /// <summary>
    /// Available number of collected rows
    /// </summary>
    public int CollectedRows
    {
      get
      {
        // Counts rows in the same view GetCollectedData reads.
        if (CollectedValues == null) return 0;
        return CollectedValues.Count;
      }
    }

    /// <summary>
    /// Get cluster elements according to collected items
    /// </summary>
    /// <returns></returns>
    public List<ClusterElement> GetCollectedItems()
    {
      // One Item element per row, so a symbol appears once for each change that was recorded.
      List<ClusterElement> res = new List<ClusterElement>();
      var clItems = CollectedValues;
      if (clItems == null) return res;
      for (int i = 0; i < clItems.Count; i++)
      {
        res.Add(new ClusterElement(clItems[i].Item1, ClusterElementKind.Item, null));
      }
      return res;
    }


    /// <summary>
    /// Records a row when the item is first seen or when any tracked field's value differs from the
    /// last recorded one. Example: with price tracked, values 10, 10, 11 add rows on the first and
    /// third calls only. Tracked and column values are fetched through separate GetData calls.
    /// </summary>
    private void CollectData(string symbol)
    {
      // First add all the relevant fields we need to check if changed
      if (m_CollectFields == null || m_CollectFields.Count == 0)
      {
        // If no collect columns, take all from the selected columns
        m_CollectFields = new List<string>();
        for (int i = 0; i < m_Columns.Count; i++)
        {
          FieldInfo fi = m_Columns[i];
          // A column with the symbol updatetime is never tracked, so a change in it alone never
          // adds a row.
          if (fi.Symbol == "updatetime") continue;
          m_CollectFields.Add(fi.FullSymbol);
        }
      }

      List<object> l = new List<object>();
      var context = Context == null ? null : Context.ToString();

      foreach (string s in m_CollectFields)
      {
        l.Add(Core.GetData(this.UserId, symbol, s, context));
      }

      // if nothing has changed since last recorded, ignore
      bool create = true;
      {
        List<object> prev = null;
        // No previous entry means create; an entry with the same values means skip.
        if (
          m_PrevCollectedItems.TryGetValue(symbol, out prev)
          && !CollectedRecordChanged(l, prev)
          )
        {
          create = false;
        }
      }

      if (!create) return;

      // The stored row holds every column in m_Columns order, not just the tracked fields.
      List<object> vals = new List<object>();
      for (int i = 0; i < this.m_Columns.Count; i++)
      {
        vals.Add(Core.GetData(this.UserId, symbol, m_Columns[i].FullSymbol, context));
      }

      m_CollectedValues.Add(new Tuple<string, List<object>>(symbol, vals));

      // Tracked values are stored only when a row is added, so the comparison is always against
      // the last recorded row.
      m_PrevCollectedItems[symbol] = l;

    }

    public object GetLastCollectedValue(string item, string field)
    {
      // The field must match a tracked entry exactly; defaulted entries use the columns'
      // FullSymbol text. Otherwise, or when the item was never recorded, the result is null.
      if (m_CollectFields == null || m_CollectFields.Count == 0) return null;
      int colIndex = -1;
      for (int i = 0; i < m_CollectFields.Count; i++)
      {
        if (m_CollectFields[i] == field)
        {
          colIndex = i;
          break;
        }
      }

      if (colIndex == -1) return null;  // collect fields didn't contain this

      List<object> prev = null;
      if (!m_PrevCollectedItems.TryGetValue(item, out prev) || prev.Count <= colIndex) return null;  // not in collectedItems..

      return prev[colIndex];
    }

    private static bool CollectedRecordChanged(List<object> rec, List<object> prev)
    {
      // Different lengths count as a change; otherwise values compare with Equals, and two nulls
      // are equal. Example: [1, null] and [1, null] give false, while [1, 2] and [1, 3] give true.
      if (prev.Count != rec.Count) return true;

      for (int i = 0; i < rec.Count; i++)
      {
        if ((rec[i] == null && prev[i] != null)
          || (rec[i] != null && !rec[i].Equals(prev[i]))
          ) return true;
      }
      return false;
    }

    private void CollectAllItems(List<ClusterElement> src)
    {
      for (int i = 0; i < src.Count; i++)
      {
        // Only Item elements are collected; headers and footers are skipped.
        if (src[i].Kind == ClusterElementKind.Item)
        {
          CollectData(src[i].Symbol);
        }
      }
    }

    public void ClearCollectedValues()
    {
      // A fresh tracking map makes the next collection record every item again.
      m_PrevCollectedItems = new ConcurrentDictionary<string, List<object>>(); // so collect also collects
      m_CollectedFilteredValues = null;
      lock (this)
      {
        // Collecting stays on or off as before; only its rows are emptied.
        if (m_CollectedValues != null)
        {
          m_CollectedValues = new List<Tuple<string, List<object>>>();
        }
      }
    }

    /// <summary>
    /// Filter all items by condition and remove headers + iff no items left
    /// Store filtered items in m_filteredList
    /// </summary>
    public void DoFilter()
    {
      // Works on the expanded list. The context carries forward: once an element has its own
      // context, later elements without one keep using it. When any item evaluates to NIC, the
      // method returns before storing anything, and the previous filtered list remains.
      List<ClusterElement> inList = GetAllItems();
      List<ClusterElement> filteredItems = new List<ClusterElement>();

      // init context with cluster's context
      Context context = m_Context;

      // Reset for this run; it also feeds Done.
      m_FilterHasNIC = false;

      ExpNode filter = m_Filter;

      if (filter == null)
      {
        // With no filter, every item is collected and the expanded list passes through; SortItems
        // below always returns a new list, so the cache is not sorted in place.
        if (IsCollecting) CollectAllItems(inList);
        filteredItems = inList;
      }
      else
      {
        for (int i = 0; i < inList.Count; i++)
        {
          ClusterElement clusterItem = inList[i];
          bool passesFilter = true;

          // This assignment also changes the context used by later elements.
          if (!string.IsNullOrEmpty(clusterItem.Context))
          {
            context = new Context(clusterItem.Context);
          }


          switch (clusterItem.Kind)
          {
            case ClusterElementKind.Item:
              // Only a bool true passes. NIC means the data was not yet in and sets the flag; any
              // other result fails the item.
              object val = filter.Eval(new ExpNodeClasterDataField(Core, UserId,
                new Item(clusterItem.Symbol), context));

              if (val is bool) passesFilter = (bool)val;
              else if (CoreResult.IsNic(val))
              {
                // symbol failed because of insufficient data
                m_FilterHasNIC = true;
                passesFilter = false;
              }
              else passesFilter = false;
              // Only items that pass are collected.
              if (passesFilter && IsCollecting) CollectData(clusterItem.Symbol);
              break;

            // Any element that is not an item or header never passes.
            case ClusterElementKind.None:
            case ClusterElementKind.Chain:
            case ClusterElementKind.Operator:
              passesFilter = false;
              break;

            case ClusterElementKind.Header:
              // A kept header that opened a section with no kept items is dropped when the next
              // header is at the same or a higher level. Example: H1 (level 1) then H2 (level 1)
              // drops H1; H1 (1) then H2 (2) keeps both.
              if (filteredItems.Count > 0 && filteredItems[filteredItems.Count - 1].Kind == ClusterElementKind.Header)
              {
                int prevLevel, level;
                GetHeadId(filteredItems[filteredItems.Count - 1], out prevLevel);
                GetHeadId(clusterItem, out level);
                if (level <= prevLevel) filteredItems.RemoveAt(filteredItems.Count - 1);
              }

              // A header that closes the list is dropped unless it is a user header.
              if (i == inList.Count - 1 && !IsUserHead(clusterItem))
              {
                passesFilter = false;
              }
              break;
          }

          if (passesFilter)
          {
            filteredItems.Add(clusterItem);
          }
        }
      }
      // Nothing is stored while data is incomplete, so callers can run the filter again later.
      if (m_FilterHasNIC) return;

      if (m_FilteredList == null) m_FilteredList = filteredItems;

      // TOP sorts by its field descending ('-' suffix) so the first items of each section are the
      // largest. Example: TOP 3 price sorts by "price-" and keeps three items per header. Sorting
      // never moves items across headers.
      if (m_topOp != TopOperator.None)
      {
        string tops = m_topField;
        if (m_topOp == TopOperator.Top) tops += "-";
        var s = new List<string>();
        s.Add(tops);
        filteredItems = FilterTop(SortItems(filteredItems, s, context));
      }

      // In collect mode the collected rows get the SORTBY order, and filteredItems keeps its
      // current order.
      if (IsCollecting)
      {
        m_CollectedFilteredValues = SortItems(m_CollectedValues, m_sortFields, context);
      }
      else
      {
        filteredItems = SortItems(filteredItems, m_sortFields, context);
      }

      m_FilteredList = filteredItems;
    }

    // Cluster collapsing algorithm, going through all header symbols
    public void DoCollapse()
    {

      // Walks the list plus one extra step at i == Count, which acts as a level-0 closing marker.
      // The stack holds open headers as (id, level, context), starting with a root of level 0. A
      // header closes every open header of the same or a deeper level; then it is pushed and
      // shown, shown collapsed, or hidden according to the options.
      List<ClusterElement> l = m_FilteredList;
      if (m_FilteredList == null) l = GetAllItems();
      List<ClusterElement> m = new List<ClusterElement>();
      // stack of open headers: id, level, context
      Stack<Tuple<String, int, String>> localItemContexts = new Stack<Tuple<String, int, String>>();

      // The root entry with id "" and level 0 produces the grand-total footer when the final
      // marker closes it.
      localItemContexts.Push(new Tuple<string, int, string>("", 0, ""));

      bool footer = HeadersOption.Contains("footer");
      bool only = HeadersOption.Contains("only");
      bool none = HeadersOption.Contains("none");
      bool nototal = HeadersOption.Contains("nototal");
      bool onlytotal = HeadersOption.Contains("onlytotal");
      bool empty = HeadersOption.Contains("empty");

      // onlytotal implies none and only, so neither headers nor items are output, only footers.
      if (onlytotal)
      {
        none = true;
        only = true;
      }

      // cluster context, used if no item context or headers contexts available
      string clusterContext = this.Context == null ? "" : this.Context.ToString();
      // true while inside a header that is shown collapsed
      bool insideCollapsed = false;
      bool stop = false;

      // The bound is inclusive on purpose; i == l.Count stands for the final marker.
      for (int i = 0; i <= l.Count; i++)
      {
        if (i == l.Count || l[i].Kind == ClusterElementKind.Header)
        {
          int headLevel = 0;
          string headId = i == l.Count ? "" : GetHeadId(l[i], out headLevel);   // "" for last marker
          string itemContext = i == l.Count ? clusterContext : l[i].Context;

          // Closes each open header whose level is at or below the new header's depth. The final
          // marker's level 0 closes the root as well.
          while (localItemContexts.Peek().Item2 >= headLevel)
          {
            Tuple<string, int, string> g = localItemContexts.Pop();

            ClusterElement lastAdded = null;
            string cid = null;
            int check_headLevel;
            if (m.Count > 0)
            {
              lastAdded = m[m.Count - 1];
              cid = GetHeadId(lastAdded, out check_headLevel);
            }
            // When the last output element is this same header, its section ended up empty. It is
            // removed, unless the symbol test on this condition or the user-header check keeps it,
            // or the empty or only option is set.
            if (lastAdded != null
              && lastAdded.Kind == ClusterElementKind.Header
              && cid == g.Item1
              && lastAdded.Symbol != ("^\\d+\\+\\^".R())  // don't delete first header from unpacked clusters!
              && !IsUserHead(lastAdded))
            {
              if (!empty && !only)
              {
                m.RemoveAt(m.Count - 1); // Remove last added empty header
              }
            }
            else
            {
              // Add footer
              if (footer || g.Item2 == 0)
              {
                // A footer follows every closed header when the footer option is set, and the root
                // always gets one unless nototal. Its symbol carries the closed header's level and
                // id, the same id DoAggregate stores totals under, with "" for the root.
                if (!(g.Item2 == 0 && nototal))
                {
                  m.Add(new ClusterElement(g.Item2 + "^" + g.Item1 + "^סהכ", ClusterElementKind.Footer, g.Item3));
                }
              }
            }

            // The stack empties only when the root is popped. At the final marker that is the
            // normal end; a level-0 header in the middle causes an error log, and the input list
            // is used unchanged as the result.
            if (localItemContexts.Count == 0)
            {
              if (i == l.Count)
              {
                // normal exit 
                stop = true;
                break;
              }

              Logger.WriteError("Cluster.collapse() - unexpected header level {0} in the middle of the cluster"
                , headLevel);
              m = new List<ClusterElement>(l);
              stop = true;
              break;
            }

            // Closing any header also ends a collapsed section.
            insideCollapsed = false;
          }

          if (stop) break;

          // Headers inside a collapsed section are neither pushed nor shown; the collapsed header
          // closes when a header at its own level or a shallower one arrives.
          if (!insideCollapsed)
          {
            localItemContexts.Push(new Tuple<string, int, string>(headId, headLevel, itemContext));
            // A header whose id is listed in HeadersOption starts a collapsed section; its symbol
            // is rewritten on the lines below to mark it collapsed, and the items under it are
            // hidden.
            insideCollapsed = HeadersOption.Contains(headId);

            if (!none)
            {
              if (insideCollapsed)
              {
                // mark header as collapsed
                m.Add(new ClusterElement(l[i].Symbol + "^(\\d+)-\\^".R()/"$1+^",
                  ClusterElementKind.Header, l[i].Context));

              }
              else
              {
                // Otherwise just add as is
                m.Add(l[i]);
              }
            }
          }
        }
        else if (l[i].Kind == ClusterElementKind.Item && !insideCollapsed && !only)
        {
          // Items are shown unless they sit in a collapsed section or the only option hides all
          // items.
          m.Add(l[i]);
        }
      }

      // Becomes the first choice of GetResultItems.
      m_CollapsedList = m;
    }

    private bool IsUserHead(ClusterElement e)
    {
      // A null id, from a non-header or a symbol that GetHeadId does not accept, is never a user
      // header.
      string s = GetHeadId(e);
      if (s == null) return false;
      return s == ("^user(\\.\\d+)?$".R());
    }
    /// <summary>
    /// 
    /// </summary>
    /// <param name="e"></param>
    /// <returns>null if invalid header or symbol of header (i.e. user.1)</returns>
    public string GetHeadId(ClusterElement e)
    {
      // Same as the overload below, with the level discarded.
      int dummy;
      return GetHeadId(e, out dummy);
    }

    public string GetHeadId(ClusterElement e, out int level)
    {
      // Elements other than headers and footers, and header symbols that fail the test on the next
      // line, return null with level 0.
      level = 0;
      if (e.Kind != ClusterElementKind.Header && e.Kind != ClusterElementKind.Footer)
        return null;
      if (e.Symbol != "^(\\d+)([-+]?)\\^(.*?)\\^".R()) return null;
      level = Int32.Parse(rx.D1);
      return rx.D3;
    }

    private static bool IsWagg(AggFunc agg)
    {
      // Only these two functions read the WavgField weight in DoAggregate.
      return agg == AggFunc.wavg || agg == AggFunc.wsum;
    }

    /// <summary>
    /// Tss, Tsi and Tii are Tuple subclasses with a short factory C, and they inherit Tuple's
    /// structural equality and hashing.
    /// </summary>
    private class Tss : Tuple<string, string>
    {
      public Tss(string x, string y) : base(x, y) { }
      public static Tss C(string x, string y) { return new Tss(x, y); }
    }
    private class Tsi : Tuple<string, int>
    {
      public Tsi(string x, int y) : base(x, y) { }
      public static Tsi C(string x, int y) { return new Tsi(x, y); }
    }
    private class Tii : Tuple<int, int>
    {
      public Tii(int x, int y) : base(x, y) { }
      public static Tii C(int x, int y)
      {
        return new Tii(x, y);
      }
    }
    /// <summary>
    /// Key type for AggValues: a header id paired with a column, equal when both parts are equal by
    /// their own Equals.
    /// </summary>
    private class TsFi : Tuple<string, FieldInfo>
    {
      public TsFi(string x, FieldInfo y) : base(x, y) { }

      public static TsFi C(string x, FieldInfo y) { return new TsFi(x, y); }
    }
    private class Stats
    {
      /// <summary>
      /// The bounds start at the extremes so that the first value replaces them; dates are tracked
      /// apart from numbers.
      /// </summary>
      private double min = double.MaxValue;
      private double max = double.MinValue;
      private DateTime? minT = null;
      private DateTime? maxT = null;
      private double sum;
      private double wsum;
      private double weights;
      private double sum2;
      private int count;
      public void Add(object oval, object oweight = null)
      {
        // Nulls and values whose text begins with "!error!" are skipped entirely and not counted.
        if (oval == null || oval.ToString().StartsWith("!error!")) return;
        // Ints are widened to double so both feed the same numeric totals.
        if (oval is int) oval = (double)(int)oval;
        if (oval is double)
        {
          double v = (double)oval;
          // NaN is skipped so that it cannot spoil sum, min or max.
          if (double.IsNaN(v)) return;
          count++;
          sum += v;
          sum2 += v * v;
          // The weight counts only when it is a double; otherwise the value still counts toward
          // sum and avg but not toward wsum or wavg.
          if (oweight is double)
          {
            double w = (double)oweight;
            wsum += v * w;
            weights += w;
          }
          min = Math.Min(min, v);
          max = Math.Max(max, v);
        }
        else if (oval is string)
        {
          // Non-empty strings add to the count only; empty strings are ignored.
          if (!string.IsNullOrEmpty((string)oval))
          {
            count++;
          }
        }
        else if (oval is DateTime)
        {
          AddDt((DateTime)oval);
        }
      }

      private void AddDt(DateTime dt)
      {
        // DateTime.MinValue is treated as no value and not counted.
        if (dt == DateTime.MinValue) return;
        count++;
        if (minT == null || minT > dt) minT = dt;
        if (maxT == null || maxT < dt) maxT = dt;
      }

      /// <summary>
      /// Merges a closed child section into its parent, so each header's result also covers every
      /// nested header below it.
      /// </summary>
      public void Add(Stats s)
      {
        count += s.count;
        sum += s.sum;
        sum2 += s.sum2;
        weights += s.weights;
        wsum += s.wsum;
        min = Math.Min(min, s.min);
        max = Math.Max(max, s.max);
        // Keeps the other side's date bound when ours is null or when the other's is earlier, or
        // later for maxT.
        if (minT == null || (s.minT != null && s.minT < minT)) minT = s.minT;
        if (maxT == null || (s.maxT != null && s.maxT > maxT)) maxT = s.maxT;
      }
      /// <summary>
      /// Results are doubles except when min or max saw a date, in which case the date is returned.
      /// An empty group gives 0.0 for avg, min, max and stddev. Example: values 2 and 4 give avg 3;
      /// for stddev, sum2 20 / 2 = 10, minus 3² = 1, square root 1.
      /// </summary>
      public object Get(AggFunc func)
      {
        switch (func)
        {
          case AggFunc.none:
            throw new AceException("bad agg func");
          case AggFunc.count:
            // Count is returned as a double like the other numeric results.
            return ((double)count);
          case AggFunc.sum:
            return sum;
          case AggFunc.avg:
            return count > 0 ? sum / count : 0.0;
          case AggFunc.max:
            if (count <= 0) return 0.0;
            if (maxT != null) return maxT;
            return max;
          case AggFunc.min:
            if (count <= 0) return 0.0;
            if (minT != null) return minT;
            return min;
          case AggFunc.wavg:
            return weights > 0 ? wsum / weights : 0.0;
          case AggFunc.wsum:
            return wsum;
          case AggFunc.sqr:
            return sum2;
          case AggFunc.stddev:
            // Population standard deviation, taken from the running sum and sum of squares.
            if (count <= 0) return 0.0;
            // This formula can cause a slightly negative variance due to floating point precision
            double variance = (sum2 / count) - ((sum / count) * (sum / count));
            // Variances at or below 1E-10 return 0, which also covers tiny negative results from
            // rounding.
            if (variance <= 1E-10) return 0.0; // covering double rounding errors
            return Math.Sqrt(variance);
          default:
            throw new AceException("oops");
        }
      }
    }



    /// <summary>
    /// Aggregate per (header id, column); the root total is stored under id "". Entries are
    /// overwritten on each run and never cleared.
    /// </summary>
    private Dictionary<TsFi, object> AggValues = new Dictionary<TsFi, object>();


    public void DoAggregate()
    {
      // For each column with an aggregate function, walks the filtered list, or the whole
      // expansion, with a final level-0 marker, keeping a stack of (id, level, Stats). Example
      // with sum: [H1 (level 1), a=2, H2 (level 2), b=4, H3 (level 1), c=6] stores H2=4 and H1=6
      // when H3 arrives, then H3=6 and root=12 at the end.
      Context context = m_Context;

      List<ClusterElement> items = m_FilteredList;
      if (m_FilteredList == null)
        items = GetAllItems();


      foreach (FieldInfo fi in this.Columns)
      {
        if (fi.AggFunc != AggFunc.none)
        {
          // Each column gets a fresh stack, with a root group of level 0 under id "".
          Stack<Tuple<string, int, Stats>> stack = new Stack<Tuple<string, int, Stats>>();
          stack.Push(new Tuple<string, int, Stats>("", 0, new Stats()));
          for (int i = 0; i <= items.Count; i++)
          {
            if (i == items.Count || items[i].Kind == ClusterElementKind.Header)
            {
              int level = 0;
              string symbol = i == items.Count ? "" : GetHeadId(items[i], out level);
              // Closing a group stores its result and then merges its totals into the enclosing
              // group.
              while (stack.Peek().Item2 >= level)
              {
                Tuple<string, int, Stats> t = stack.Pop();
                AggValues[TsFi.C(t.Item1, fi)] = t.Item3.Get(fi.AggFunc);
                // Emptying the stack is normal only at the final marker; in the middle, the error
                // is logged and the new header is pushed as a new bottom.
                if (stack.Count == 0)
                {
                  if (i == items.Count)
                    break;
                  Logger.WriteError("Cluster.Aggregate() - unexpected header level {0} in middle of cluster", level);
                  break;
                }
                stack.Peek().Item3.Add(t.Item3);
              }
              stack.Push(new Tuple<string, int, Stats>(symbol, level, new Stats()));
            }
            else if (items[i].Kind == ClusterElementKind.Item)
            {
              Item item = new Item(items[i].Symbol);

              // The context carries forward from the last element that had one, and it also
              // carries across columns, since it is declared outside the column loop.
              if (items[i].Context != null) context = new Context(items[i].Context);
              // The column's own context is merged with the element context before data is
              // fetched.
              Context tempContext = Lanralin.Core.Context.MergeContexts(context, fi.Context);

              object weight = null;
              object value = Core.GetData(UserId, item, fi, tempContext);

              // For wavg and wsum the weight comes from the field named after '*' in SELECT.
              if (IsWagg(fi.AggFunc))
              {
                weight = Core.GetData(UserId, item, fi.WavgField, tempContext);
              }
              stack.Peek().Item3.Add(value, weight);
            }
          }
        }
      }
      // Marks aggregation complete for Done until the next Parse.
      m_AggDone = true;
    }

    /// <summary>
    /// Works for headers and footers alike, through their id; it returns null when the element has
    /// no id or no aggregate was stored for that pair.
    /// </summary>
    public object GetStat(ClusterElement e, FieldInfo fi)
    {
      int level;
      string id = GetHeadId(e, out level);
      if (id == null) return null;
      object value;
      if (AggValues.TryGetValue(TsFi.C(id, fi), out value))
        return value;
      return null;
    }

    /// <summary>
    /// Keeps the first m_topCount items after each non-item element, and the counter resets at
    /// every header or footer. Example: count 2 on [H, a, b, c, H2, d] gives [H, a, b, H2, d].
    /// </summary>
    private List<ClusterElement> FilterTop(List<ClusterElement> filteredItems)
    {
      List<ClusterElement> l = new List<ClusterElement>();
      int n = 0;
      foreach (ClusterElement ie in filteredItems)
      {
        if (ie.Kind != ClusterElementKind.Item)
        {
          l.Add(ie);
          n = 0;
          continue;
        }
        n++;
        if (n <= m_topCount)
        {
          l.Add(ie);
        }
      }
      return l;
    }

    /// <summary>
    /// One element being sorted. Branch numbers the header sections so that sorting never crosses
    /// them, and SortValues caches the field values fetched for it.
    /// </summary>
    internal class SortItem : IComparable
    {
      public ClusterElement Item;
      public Cluster cluster;
      public Context Context;
      public int Branch;
      public List<object> CollectedValues;

      public List<string> SortFields;

      public List<IComparable> SortValues;

      /// <summary>
      /// Filled once by the static constructor and keyed by lowercased custom sort file names.
      /// </summary>
      private static Dictionary<string, IComparer> m_FieldComparers;

      /// <summary>
      /// The field text is parsed into a Field and looked up by its Symbol; no matching file means
      /// null and the default comparison.
      /// </summary>
      public static IComparer GetFieldComparer(string field)
      {

        Field f = new Field(field);

        IComparer rval = null;
        if (!m_FieldComparers.TryGetValue(f.Symbol, out rval)) return null;
        return rval;
      }

      /// <summary>
      /// Loads sort files for field comparers
      /// </summary>
      static SortItem()
      {
        // Loads every *.ace file from the CustomSort user folders. A file that fails, including a
        // second file with the same lowercased name, which makes Dictionary.Add throw, is logged
        // and skipped, so the first one wins.
        m_FieldComparers = new Dictionary<string, IComparer>();
        List<FileInfo> files = AceFile.Instance.GetUserFiles(null, "CustomSort", "*.ace");
        Logger.WriteInfo("{0} field sort value files found in folder 'CustomSort' (Ace and user folder).", files.Count);
        for (int i = 0; i < files.Count; i++)
        {
          string file = files[i].FullName;
          try
          {
            // file name without extension should be the field name
            var fname = Path.GetFileNameWithoutExtension(file);
            m_FieldComparers.Add(fname.ToLower(), new ExternValueComparer(file));
          }
          catch (System.Exception ex)
          {
            Logger.WriteException(ex, string.Format("Failed to load field sort values file {0}", file));
          }
        }
      }
      #region CompareTo

      /// <summary>
      /// Either SortField or collectField..
      /// </summary>
      /// <param name="field"></param>
      /// <param name="index"></param>
      /// <returns></returns>
      public IComparable GetData(string field, int index)
      {
        // Values are cached by position and filled in call order; CompareTo asks for fields in
        // SortFields order, and the collected-values SortItems fills the whole cache ahead of
        // time.
        if (SortValues == null)
        {
          SortValues = new List<IComparable>(SortFields.Count);
        }

        if (index < SortValues.Count)
        {
          return SortValues[index];
        }

        Field f = new Field(field);

        string cname = null;
        // The field's own context wins over the element's context, and only the context Symbol is
        // passed to Core.
        if (f.Context != null)
        {
          cname = f.Context.Symbol;
        }
        else if (this.Context != null)
        {
          cname = this.Context.Symbol;
        }

        // Values that are not IComparable become null, and CompareTo sorts them last.
        IComparable rval = cluster.Core.GetData(cluster.UserId, this.Item.Symbol, f.Symbol, cname) as IComparable;
        SortValues.Add(rval);
        return rval;
      }


      /// <summary>
      /// 
      /// </summary>
      /// <param name="obj"></param>
      /// <returns></returns>
      public int CompareTo(object obj)
      {
        // Orders first by section, then puts headers and then footers before other elements of the
        // same section, then compares the sort fields in turn. Nulls and core errors go last
        // regardless of direction, strings go after non-strings, and a field's custom file order
        // takes precedence; the final tie-break compares symbols.
        SortItem e1 = this;
        SortItem e2 = obj as SortItem;

        if (e2 == null) return 1;

        // Branch comparison comes first, so elements never move across header boundaries.
        if (e1.Branch < e2.Branch) return -1;
        if (e1.Branch > e2.Branch) return 1;

        // Uses ClusterElement's equality; equal elements compare as 0 before any data is read.
        if (e1.Item.Equals(e2.Item)) return 0;

        // Each header starts its own branch in SortItems, so it comes first in its section.
        if (e1.Item.Kind == ClusterElementKind.Header) return -1;
        if (e2.Item.Kind == ClusterElementKind.Header) return 1;

        if (e1.Item.Kind == ClusterElementKind.Footer) return -1;
        if (e2.Item.Kind == ClusterElementKind.Footer) return 1;

        // Without sort fields, non-header elements compare as equal.
        if (e1.SortFields == null) return 0;

        int n = e1.SortFields.Count;
        for (int i = 0; i < n; i++)
        {
          string field = e1.SortFields[i];

          // Empty entries are skipped without fetching data.
          if (field == null || field == "") continue;
          var descending = false;
          // A trailing '-' marks descending order; the field name is read without it.
          if (field.EndsWith("-"))
          {
            descending = true;
            field = field.Substring(0, (field.Length - 1));
          }

          IComparable ic1 = e1.GetData(field, i);
          IComparable ic2 = e2.GetData(field, i);

          // When both values are null, the next field decides.
          if (ic1 != null || ic2 != null)
          {
            // null and errors are sorted last
            if (ic1 == null || CoreResult.IsCoreError(ic1)) return 1;
            if (ic2 == null || CoreResult.IsCoreError(ic2)) return -1;

            int r = 0;

            // Field specific comparer
            IComparer field_comparer = GetFieldComparer(field);

            // A field with a custom sort file uses its line order instead of the values' own
            // comparison.
            if (field_comparer != null)
            {
              r = field_comparer.Compare(ic1, ic2);
            }
            else
            {
              // With mixed kinds, the string is placed after the number; otherwise the values' own
              // CompareTo decides.
              bool ic1str = ic1 is string;
              bool ic2str = ic2 is string;
              if (ic1str && !ic2str) return 1;
              if (!ic1str && ic2str) return -1;
              r = ic1.CompareTo(ic2);

              // both strings or both numbers
            }

            // Direction flips only this comparison result; the rule that puts null and error
            // values last comes before it.
            if (descending) r = -r;
            if (r != 0) return r;
          }
        }

        return CompareToEqual(e2);
      }

      /// <summary>
      /// When comparing, final comparison for EQ 
      /// </summary>
      /// <param name="si"></param>
      /// <returns></returns>
      private int CompareToEqual(SortItem si)
      {
        // Ties break by the symbols' string comparison, so the order stays stable across runs even
        // though List.Sort is not stable.
        return this.Item.Symbol.CompareTo(si.Item.Symbol);
      }
      #endregion

    } // End class SortItem

    /// <summary>
    /// Compares values by their line order in a custom sort file
    /// </summary>
    private class ExternValueComparer : IComparer
    {
      /// <summary>
      /// Maps each listed value to the 1-based number of the line it is on, ignoring case.
      /// </summary>
      private Dictionary<string, int> m_Values = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

      /// <summary>
      /// A missing file throws, which the static loader catches and logs.
      /// </summary>
      public ExternValueComparer(string file)
      {
        if (!File.Exists(file))
        {
          throw new AceException("Custom Sort File {0} does not exist?!", file);
        }

        // The file is read with the ISO-8859-8-I encoding.
        string[] lines = File.ReadAllLines(file, Encoding.GetEncoding("ISO-8859-8-I"));
        for (int i = 0; i < lines.Length; i++)
        {
          // One line may list several values separated by "@@@", and all of them share that line's
          // rank. Example: lines "low", "mid@@@medium" and "high" rank low 1, mid and medium 2,
          // high 3.
          string[] values = lines[i].Split(new string[] { "@@@" }, StringSplitOptions.RemoveEmptyEntries);
          if (values == null || values.Length == 0)
          {
            Logger.WriteError("Custom Sort File Error: empty line #{0} in file {1}", i + 1, file);
            continue;
          }

          foreach (string v in values)
          {
            string value = v.Trim();
            // A repeated value keeps its first rank and is logged.
            if (m_Values.ContainsKey(value))
            {
              Logger.WriteError("Custom Sort File Error: Duplicate Value {0} in file {1}", value, file);
            }
            else
            {
              m_Values.Add(value, i + 1);
            }
          }
        }
      }

      /// <summary>
      /// Null comes before anything else. Values are compared by their text, and a value not in the
      /// file ranks as int.MinValue, so it sorts before every listed value and ties with other
      /// unlisted values.
      /// </summary>
      public int Compare(object x, object y)
      {
        if (x == null && y == null) return 0;
        if (x == null) return -1;
        if (y == null) return 1;

        string sx = x.ToString();
        string sy = y.ToString();

        int ix;
        if (!m_Values.TryGetValue(sx, out ix)) ix = int.MinValue;
        int iy;
        if (!m_Values.TryGetValue(sy, out iy)) iy = int.MinValue;

        if (ix > iy) return 1;
        if (iy > ix) return -1;
        return 0;
      }
    }



    /// <summary>
    /// With no sort fields the result is a copy in the same order; otherwise every element is
    /// wrapped in a SortItem, sorted, and unwrapped into a new list.
    /// </summary>
    private List<ClusterElement> SortItems(List<ClusterElement> items,
      List<string> sortFields, Context context)
    {
      if (sortFields == null || sortFields.Count == 0)
      {
        return new List<ClusterElement>(items);
      }

      List<SortItem> sortItems = new List<SortItem>();

      // Elements before the first header are branch 0, and each header starts the next branch.
      int branch = 0;
      foreach (ClusterElement item in items)
      {
        if (item.Kind == ClusterElementKind.Header)
        {
          branch++;
        }

        SortItem si = new SortItem();
        // set members
        si.Item = item;
        si.Branch = branch;
        si.SortFields = sortFields;
        // prepare context
        Context currentContext = null;
        // An element's own context wins; otherwise a new Context is built from the one passed in,
        // and it stays null when neither is set.
        if (!string.IsNullOrEmpty(item.Context))
        {
          currentContext = new Context(item.Context);
        }
        else if (context != null)
        {
          currentContext = new Context(context);
        }

        si.Context = currentContext;
        si.cluster = this;
        sortItems.Add(si);
      }
      // List.Sort uses SortItem.CompareTo, which fetches field values lazily through Core.
      sortItems.Sort();

      List<ClusterElement> rval = new List<ClusterElement>();

      foreach (SortItem si in sortItems)
      {
        rval.Add(si.Item);
      }

      return rval;
    }

    /// <summary>
    /// Sorts collected rows using the values already recorded in the rows instead of new Core data.
    /// </summary>
    private List<Tuple<string, List<object>>>
      SortItems(List<Tuple<string, List<object>>> collectedValues,
        List<string> sortFields, Context context)
    {
      if (sortFields == null || sortFields.Count == 0)
      {
        return new List<Tuple<string, List<object>>>(collectedValues);
      }

      List<SortItem> sortItems = new List<SortItem>();
      // Maps each sort field's text, with or without its '-' mark, to the index of the column with
      // the same FullSymbol; a sort field with no matching column gets null values and does not
      // affect the order.
      Dictionary<string, int> sf2ci = new Dictionary<string, int>();


      // same sortfield might repeat many times and with/without "-" at the end..
      if (sortFields != null)
      {
        foreach (string sf in sortFields)
        {
          string field = sf;
          field -= "-$".R() / "";
          for (int i = 0; i < m_Columns.Count; i++)
          {
            if (field == m_Columns[i].FullSymbol)
            {
              sf2ci[sf] = i;
              break;
            }
          }
        }
      }

      // Rows are read from m_CollectedValues; DoFilter passes that same list as the argument.
      for (int i = 0; i < m_CollectedValues.Count; i++)
      {
        string item = m_CollectedValues[i].Item1;
        List<object> val = m_CollectedValues[i].Item2;

        SortItem si = new SortItem();
        // set members
        si.Item = new ClusterElement(item, ClusterElementKind.Item, null);
        si.Branch = 0;
        si.SortFields = sortFields;
        si.Context = context;
        si.CollectedValues = val;
        si.cluster = this;

        // sort values are taken from the collected values
        si.SortValues = new List<IComparable>(sortFields.Count);
        foreach (string sortField in sortFields)
        {
          string field = sortField;
          field -= "-$".R() / "";
          IComparable ic = null;

          int fieldIndex = -1;
          if (sf2ci.TryGetValue(sortField, out fieldIndex) && fieldIndex >= 0)
          {
            ic = val[fieldIndex] as IComparable;
          }

          si.SortValues.Add(ic);
        }

        sortItems.Add(si);
      }
      sortItems.Sort();

      List<Tuple<string, List<object>>> rval = new List<Tuple<string, List<object>>>();

      foreach (SortItem si in sortItems)
      {
        // Rows are rebuilt with the same symbol and the same value list object.
        rval.Add(new Tuple<string, List<object>>(si.Item.Symbol, si.CollectedValues));
      }

      return rval;
    }




    /// <summary>
    /// 
    /// </summary>
    public enum JoinAction
    {
      /// <summary>
      /// None leaves that part empty or unset, First and Second take it from one cluster, and
      /// Combine merges both; JoinClusters turns Combine into None for context and top.
      /// </summary>
      None = 0, First, Second, Combine
    }

    /// <summary>
    /// Builds a new cluster with an empty user id from parts of c1 and c2, as chosen per clause.
    /// Columns, FROM elements and sort fields are concatenated; the WHERE clauses are joined as
    /// text and parsed again.
    /// </summary>
    public static Cluster JoinClusters(ICoreBase core, Cluster c1, Cluster c2,
      JoinAction select, JoinAction from, JoinAction where,
      JoinAction top, JoinAction sortby,
      JoinAction context, JoinAction headers, JoinAction collect)
    {
      Cluster c = new Cluster(core);
      // Two contexts are not merged; Combine leaves the result without a context.
      if (context == JoinAction.Combine) context = JoinAction.None; // ignore combine context..

      if (top == JoinAction.Combine) top = JoinAction.None;

      // Columns, elements and sort fields of c1 come before those of c2 when combined.
      c.m_Columns = new FieldInfoList();
      if (select == JoinAction.First || select == JoinAction.Combine)
      {
        c.m_Columns.AddRange(c1.m_Columns.ToArray());
      }
      if (select == JoinAction.Second || select == JoinAction.Combine)
      {
        c.m_Columns.AddRange(c2.m_Columns.ToArray());
      }

      c.m_Elements = new List<ClusterElement>();
      if (from == JoinAction.First || from == JoinAction.Combine)
      {
        c.m_Elements.AddRange(c1.m_Elements.ToArray());
      }
      if (from == JoinAction.Second || from == JoinAction.Combine)
      {
        // A '+' joins the two FROM lists only when the first part added elements.
        if (c.Elements.Count > 0)
        {
          c.Elements.Add(new ClusterElement("+", ClusterElementKind.Operator, null));
        }
        c.m_Elements.AddRange(c2.m_Elements.ToArray());
      }
      // cluster join combines WHERE
      string filterString = null;
      // Filters are joined through their text: Combine writes "f1 AND f2", and ParseWhere builds
      // the tree again, so the result depends on ExpNode.ToString producing parseable text.
      if (where == JoinAction.First && c1.m_Filter != null)
      {
        filterString = c1.m_Filter.ToString();
      }
      else if  (where == JoinAction.Second && c2.m_Filter != null)
      {
        filterString = c2.m_Filter.ToString();
      }
      else if (where == JoinAction.Combine)
      {
        // Combine WHERE clusters in an AND operation
        if (c1.m_Filter != null)
        {
          filterString = c1.m_Filter.ToString();
        }

        if (c2.m_Filter != null)
        {
          if (filterString == null)
          {
            // only c2 filter
            filterString = c2.m_Filter.ToString();
          }
          else
          {
            // combine both with and
            filterString = filterString + " AND " + c2.m_Filter.ToString();
          }
        }
      }
      if (filterString != null)
      {
        FCLexer lex = new FCLexer(filterString);
        c.m_Filter = ParseWhere(lex);
      }

      // TOP is copied as a whole from one side; it is never merged.
      Cluster tc = null;
      if (top == JoinAction.First)
      {
        tc = c1;
      }
      else if (top == JoinAction.Second)
      {
        tc = c2;
      }

      if (tc != null)
      {
        c.m_topOp = tc.m_topOp;
        c.m_topCount = tc.m_topCount;
        c.m_topField = tc.m_topField;
      }


      c.m_sortFields = new List<string>();
      if (sortby == JoinAction.First || sortby == JoinAction.Combine)
      {
        c.m_sortFields.AddRange(c1.m_sortFields.ToArray());
      }
      if (sortby == JoinAction.Second || sortby == JoinAction.Combine)
      {
        c.m_sortFields.AddRange(c2.m_sortFields.ToArray());
      }

      // A chosen context is copied through its text into a new Context.
      c.Context = null;
      if (context == JoinAction.First && c1.Context != null)
      {
        c.Context = new Context(c1.Context.ToString());
      }
      if (context == JoinAction.Second && c2.Context != null)
      {
        c.Context = new Context(c2.Context.ToString());
      }

      // Starts from an empty set, so any action without matching options leaves no header options.
      c.HeadersOption = new HashSet<string>();
      if (headers == JoinAction.First && c1.HeadersOption != null)
      {
        c.HeadersOption = new HashSet<string>(c1.HeadersOption);
      }
      else if (headers == JoinAction.Second && c2.HeadersOption != null)
      {
        c.HeadersOption = new HashSet<string>(c2.HeadersOption);
      }
      else if (headers == JoinAction.Combine)
      {
        if (c1.HeadersOption != null) c.HeadersOption = new HashSet<string>(c1.HeadersOption);
        if (c2.HeadersOption != null)
        {
          if (c.HeadersOption == null) c.HeadersOption = new HashSet<string>(c2.HeadersOption);
          else c.HeadersOption.UnionWith(c2.HeadersOption);
        }
      }

      // The result collects when either side collects; the collected rows themselves are not
      // carried over, only the tracked field names of the chosen sides.
      if (collect != JoinAction.None)
      {
        if (c1.m_CollectedValues != null || c2.m_CollectedValues != null)
        {
          c.m_CollectedValues = new List<Tuple<string, List<object>>>();

          if (c1.m_CollectFields != null || c2.m_CollectFields != null)
          {
            c.m_CollectFields = new List<string>();
            if (collect == JoinAction.First || collect == JoinAction.Combine)
            {
              if (c1.m_CollectFields != null)
                c.m_CollectFields.AddRange(c1.m_CollectFields.ToArray());
            }
            if (collect == JoinAction.Second || collect == JoinAction.Combine)
            {
              if (c2.m_CollectFields != null)
                c.m_CollectFields.AddRange(c2.m_CollectFields.ToArray());
            }
          }
        }
      }

      // The query text is rebuilt from the joined fields on the first Query or ToString call.
      c.m_Query = null;

      return c;

    }

    public void Parse(string s)
    {
      // Null input throws. Under the instance lock, every clause is cleared, and then clauses are
      // read in any order, each at most once; text that does not start with a keyword is read as a
      // bare FROM list.
      if (s == null) throw new AceException("Cluster.Parse() - param is null");

      lock (this)
      {
        m_Query = null;

        m_StringToParse = s;
        bool fromSeen = false;

        FCLexer lex = new FCLexer(s);

        m_Elements.Clear();
        m_Columns.Clear();
        m_sortFields.Clear();
        m_Filter = null;
        m_topOp = TopOperator.None;
        m_Context = null;

        m_headersOption.Clear();

        // Rows and tracked values from before are kept aside and restored only when the new text
        // has a COLLECT clause.
        var prevColValues = m_CollectedValues;
        var prevPrevColItems = m_PrevCollectedItems;

        m_CollectedValues = null;
        m_CollectedFilteredValues = null;
        m_CollectFields = null;
        m_AggDone = false;

        // The first token decides whether the text starts with a FROM list or with a clause
        // keyword.
        if (lex.PeekToken().TokenKind != FCTokenKind.Keyword)
        {
          // No SELECT at the beginning - parse as "from"
          ParseFrom(this, lex);
          fromSeen = true;
        }

        FCToken ot;
        // Each keyword hands over to its clause parser, which stops at the next keyword and pushes
        // it back, or at the end.
        while ((ot = lex.NextToken()).TokenKind != FCTokenKind.EOF)
        {
          if (ot.Token == "from")
          {
            if (fromSeen) throw new AceException("multiple from statements in {0}", s);
            ParseFrom(this, lex);
            fromSeen = true;
          }
          else if (ot.Token == "select")
          {
            if (m_Columns.Count > 0) throw new AceException("multiple select statements in {0}", s);
            ParseSelect(this, lex, UserId);
          }
          else if (ot.Token == "where")
          {
            if (m_Filter != null) throw new AceException("multiple where statements in {0}", s);
            m_Filter = ParseWhere(lex);
          }
          else if (ot.Token == "top" || ot.Token == "bottom" || ot.Token == "middle")
          {
            // The keyword picks the mode, and ParseTop reads the count and field.
            if (m_topOp != TopOperator.None) throw new AceException("multiple top/bottom statements in {0}", s);
            m_topOp = TopOperator.Top;
            if (ot.Token == "bottom")
            {
              m_topOp = TopOperator.Bottom;
            }
            if (ot.Token == "middle")
            {
              m_topOp = TopOperator.Middle;
            }
            ParseTop(lex);
          }
          else if (ot.Token == "sortby")
          {
            // An earlier SORTBY clause has filled the list, so a second one throws.
            if (m_sortFields.Count != 0) throw new AceException("multiple sort statements in {0}", s);
            m_sortFields.Clear();
            ParseSort(lex);
          }
          else if (ot.Token == "headers")
          {
            // The option set is replaced by a new object, and ParseHeaders fills it through
            // HeadersOption.
            if (m_headersOption.Count != 0) throw new AceException("multiple Headers statements in {0}", s);
            m_headersOption = new HashSet<string>();
            ParseHeaders(this, lex);
          }
          else if (ot.Token == "context")
          {
            if (m_Context != null) throw new AceException("multiple context statements in {0}", s);
            // The context must be a quoted string token.
            FCToken context = lex.NextToken();
            if (context.TokenKind != FCTokenKind.String)
              throw new AceException("badly formed context: {0}", s);
            m_Context = new Context(context.Value.ToString());
          }
          else if (ot.Token == "collect")
          {
            // A repeated COLLECT throws; the first one sets the tracked fields and switches
            // collecting on.
            if (m_CollectedValues != null || m_CollectFields != null) throw new AceException("multiple collect statements in {0}", s);
            ParseCollect(this, lex);
            // keep previously collected values
            if (prevColValues != null)
            {
              // Rows collected before the re-parse stay in a new list, and the tracked values are
              // copied so that unchanged items are not recorded again.
              m_CollectedValues = new List<Tuple<string, List<object>>>(prevColValues);
            }
            else
            {
              m_CollectedValues = new List<Tuple<string, List<object>>>();
            }
            // A new dictionary is built from the earlier tracked values, so the saved map is not
            // shared with the new one.
            m_PrevCollectedItems = new ConcurrentDictionary<string, List<object>>(prevPrevColItems);
          }
          else if (ot.TokenKind != FCTokenKind.EOF)
            throw new AceException("unknown filtered cluster keyword? ({0}", ot.Token);
        }

        // The cached query becomes the raw input text, so Query returns it as written, not in
        // ToString's form.
        m_Query = m_StringToParse;
        m_StringToParse = null;
      }
    }


    private static string GetTokVal(FCToken tok)
    {
      // Used only in error messages; null prints as "null".
      if (tok == null) return "null";
      return tok.Token;
    }

    /// <summary>
    /// Returns true if configuration allows large clusters
    /// </summary>
    /// <param name="core"></param>
    /// <returns></returns>
    public static bool AllowLargeClusters(ICoreBase core)
    {
      // True only when Core's Options equals "large"; a null core or null options gives false.
      return core != null && core.Options != null && core.Options == "large";
    }

    /// <summary>
    /// Reads FROM elements until the end or a token kind it does not handle, such as a keyword,
    /// which is pushed back. A '{...}' context applies to every element after it, and later braces
    /// add keys to the same Context object.
    /// </summary>
    private static void ParseFrom(Cluster cluster, FCLexer lex)
    {
      Context context = null;
      FCToken ot;
      while (true)
      {
        ot = lex.NextToken();

        if (ot.TokenKind == FCTokenKind.EOF) return;

        // Each brace block is read into the shared context; a malformed one throws.
        if (ot.TokenKind == FCTokenKind.Op && ot.Token == "{")
        {
          if (context == null)
            context = new Context("");
          if (!ParseContext(context, lex))
            throw new AceException("badly formed context in from");
          continue;
        }
        else if (ot.TokenKind == FCTokenKind.Id || ot.TokenKind == FCTokenKind.Int)
        {
          if (ot.Token == "^root$".Ri() && !Cluster.AllowLargeClusters(cluster.Core))
          {
            throw new AceException("ParseFrom: root not allowed");
          }
          // Identifiers and integers are items. The context text is taken now, so a later brace
          // affects only later elements.
          cluster.AddItem(ot.Token, context != null ? context.ToString() : null);
        }
        else if (ot.TokenKind == FCTokenKind.Op)
        {
          // Every operator token is stored as given; checking happens at expansion.
          cluster.AddOp(ot.Token);
        }
        else if (ot.TokenKind == FCTokenKind.String)
        {
          string s = UnQuote(ot.Token);
          // A quoted string starting with '=' names an item; any other quoted string is header
          // text.
          if (s.StartsWith("="))
          {
            // "=items" in string equals items
            cluster.AddItem(s.Substring(1), context != null ? context.ToString() : null);
          }
          else
          {
            cluster.AddHeader(s);
          }
        }
        else
        {
          break;
        }
      }

      // The stopping token is returned to the lexer so that Parse can read the next clause
      // keyword.
      lex.PushBack(ot);  // for "select.."
    }


    /// <summary>
    /// Expects the '{' to be consumed already. Reads key:"value" pairs separated by commas, then
    /// '}'. Any other shape returns false, and pairs already read stay in the context. Example:
    /// {a:"1", b:"2"} sets a to 1 and b to 2, and a repeated key overwrites the earlier value.
    /// </summary>
    public static bool ParseContext(Context context, FCLexer lex)
    {

      while (true)
      {
        // Keys may be identifiers or integers.
        FCToken ot = lex.NextToken();

        if (ot.TokenKind != FCTokenKind.Id && ot.TokenKind != FCTokenKind.Int) return false;
        string key = ot.Token;

        ot = lex.NextToken();
        if (ot.TokenKind != FCTokenKind.Op || ot.Token != ":") return false;

        ot = lex.NextStrToken();
        if (ot.TokenKind != FCTokenKind.String) return false;
        string val = ot.Value as string;
        // The value must be a string token, read with NextStrToken.
        context[key] = val;

        // A comma means another pair follows; anything else must be the closing brace.
        if (lex.PeekToken().Token != ",")
          break;
        lex.NextToken();
      }

      if (lex.PeekToken().Token != "}")
        return false;
      lex.NextToken();
      return true;
    }

    private static string UnQuote(string s)
    {
      if (s == "^\"".R()) s -= "^\"(.*)\"$".R() / "$1"; else s -= "^'(.*)'$".R() / "$1";
      return s;
    }
    private static Field ParseField(FCLexer lex)
    {
      // The end of input returns null, which tells ParseFieldInfoList, ParseSort and ParseTop that
      // there are no more fields.
      FCToken ot = lex.NextToken();
      if (ot.TokenKind == FCTokenKind.EOF) return null;
      if (ot.TokenKind != FCTokenKind.Id) throw new AceException("ParseField: bad field: " + ot.Token);
      string token = ot.Token;
      Context context = null;
      // An optional '{...}' right after the field name becomes the field's own context.
      if (lex.PeekToken().Token == "{")
      {
        lex.NextToken();
        context = new Context("");
        if (!ParseContext(context, lex))
          throw new AceException("badly formed context in ParseField");
      }
      return new Field(token) { Context = context };
    }

    /// <summary>
    /// Reads comma-separated fields. Each may be followed by any number of ':' modifiers (format,
    /// width, aggregate) and then a caption string. Example: price:sum:12 "Total", qty gives price
    /// with sum, width 12 and caption Total, then qty with no modifiers.
    /// </summary>
    private static FieldInfoList ParseFieldInfoList(FCLexer lex, ICoreBase core, string userId)
    {
      FieldInfoList l = new FieldInfoList();
      while (true)
      {
        Field f = ParseField(lex);
        if (f == null)
          break;
        // Every field must be known to Core for this user; an unknown one throws.
        FieldInfo fi = core.GetFieldInfo(f.FullSymbol, userId);
        if (fi == null)
          throw new AceException("unknown select field: " + f.FullSymbol);
        // A new FieldInfo is built from the looked-up definition before the modifiers are set on
        // it.
        fi = new FieldInfo(fi);
        fi.Context = f.Context;

        // Apply any formatting?
        FCToken ot;
        // Each ':' starts one modifier, and the loop ends at the first token that is not ':'; that
        // token is then checked for a caption and a comma.
        while ((ot = lex.NextToken()).Token == ":")
        {
          lex.NextTokenAllowFormat();
          ot = lex.NextToken();
          if (ot.TokenKind == FCTokenKind.Format)
          {
            fi.Formatter = new Formatter(ot.Token);
          }
          else if (ot.TokenKind == FCTokenKind.String)
          {
            fi.Formatter = new Formatter((string)ot.Value);
          }
          else if (ot.TokenKind == FCTokenKind.Int)
          {
            // Widths are clamped to the range 1 to 199. Example: 0 becomes 1 and 500 becomes 199.
            int width = (int)ot.Value;
            if (width > 199) width = 199;
            if (width < 1) width = 1;
            fi.Width = width;
          }
          else if (ot.TokenKind == FCTokenKind.Id)
          {
            // An identifier accepted by the aggregate-name test on this line is parsed with
            // Enum.Parse ignoring case; any other identifier throws.
            if (ot.Token == "^(count|sum|avg|min|max|wavg|wsum|sqr|stddev|none)$".R())
            {
              fi.AggFunc = (AggFunc)Enum.Parse(typeof(AggFunc), ot.Token, true);
              // Weighted functions require "* field" right after them to name the weight field.
              if (ot.Token == "wavg" || ot.Token == "wsum")
              {
                ot = lex.NextToken();
                if (ot.Token != "*") throw new AceException("expected * field after wavg, but found:" + ot.Token);
                ot = lex.NextToken();
                if (ot.TokenKind != FCTokenKind.Id) throw new AceException("expected field after wavg * , but found:" + ot.Token);
                fi.WavgField = new Field(ot.Token);
              }
            }
            else
            {
              throw new AceException("unexpected field modifier after ':' " + ot.Token);
            }
          }
          else
          {
            throw new AceException("unexpected field modifier after ':' " + ot.Token);
          }
        }
        // a string after the field is its caption
        if (ot.TokenKind == FCTokenKind.String)
        {
          fi.Header = (string)ot.Value;
          ot = lex.NextToken();
        }
        // The field is added before the separator is checked, so the last field of the list is
        // kept too.
        l.Add(fi);
        // Anything other than a comma ends the list and is pushed back for the caller.
        if (ot.Token != ",")
        {
          lex.PushBack(ot);
          break; // no more fields/captions...breaking from the while loop
        }
      }
      return l;
    }

    /// <summary>
    /// Parse fieldInfoList
    /// </summary>
    /// <param name="s">Field info string</param>
    /// <param name="core"></param>
    /// <returns></returns>
    public static FieldInfoList ParseFieldInfoList(string s, ICoreBase core, string userId = "")
    {
      // Convenience overload for field lists given as text.
      FCLexer lex = new FCLexer(s);
      return ParseFieldInfoList(lex, core, userId);
    }

    private static void ParseSelect(Cluster cluster, FCLexer lex, string userId)
    {
      // The parsed list replaces the columns.
      cluster.m_Columns = ParseFieldInfoList(lex, cluster.Core, userId);
    }

    /// <summary>
    /// Reads comma-separated identifiers into HeadersOption. It stops at a keyword, which is pushed
    /// back, at the end, or at a missing comma; any other token kind throws.
    /// </summary>
    private static void ParseHeaders(Cluster cluster, FCLexer lex)
    {
      while (true)
      {
        FCToken ot = lex.NextToken();
        if (ot.TokenKind == FCTokenKind.Keyword)
        {
          lex.PushBack(ot);
          break;
        }
        if (ot.TokenKind == FCTokenKind.EOF)
          break;
        if (ot.TokenKind != FCTokenKind.Id)
          throw new AceException("bad header token ({0})", ot.Token);
        cluster.HeadersOption.Add(ot.Token);
        if (lex.PeekToken().Token != ",")
          break;
        lex.NextToken();
      }
    }

    /// <summary>
    /// The tracked-field list always exists afterward. Without "on" it stays empty, and CollectData
    /// later fills it from the columns.
    /// </summary>
    private static void ParseCollect(Cluster cluster, FCLexer lex)
    {
      cluster.m_CollectFields = new List<string>();
      // The "on" check compares the lowercased token text.
      if (lex.PeekToken().Token.ToLower() != "on")
        return;
      lex.NextToken();

      while (true)
      {
        FCToken ot = lex.NextToken();
        if (ot.TokenKind == FCTokenKind.Keyword)
        {
          lex.PushBack(ot);
          break;
        }
        if (ot.TokenKind == FCTokenKind.EOF)
          break;
        if (ot.TokenKind != FCTokenKind.Id)
          throw new AceException("bad collect field token ({0})", ot.Token);
        cluster.m_CollectFields.Add(ot.Token);
        if (lex.PeekToken().Token != ",")
          break;
        lex.NextToken();
      }
    }


    /// <summary>
    ///  Loads cluster definition from xml file
    /// </summary>
    /// <param name="fileName">source file</param>
    /// <param name="message">denied reason</param>
    /// <returns>true if succedeed</returns>
    public bool LoadFromFile(string fileName, out string message)
    {
      // The file is read through AceFile. A wrong document type or a root element other than
      // Cluster is refused, and parse errors are logged and reported through message; both paths
      // return false.
      XmlDocument doc = new XmlDocument();
      message = string.Empty;
      if (!AceFile.Instance.TryReadUserXmlFile(null, doc, fileName))
      {
        message = "Failed to read cluster file";
        return false;
      }
      else
      {
        if ((doc.DocumentType != null && doc.DocumentType.Name != typeof(Cluster).Name)
          || doc.DocumentElement.Name != "Cluster")
        {
          message = string.Format("{0} \nThis file is not a cluster file", fileName);
        }
        else
        {
          try
          {
            // The root element's inner text is parsed as a complete query.
            Parse(doc.DocumentElement.InnerText);
            return true;
          }
          catch (Exception ex)
          {
            message = "Exception while loading cluster from file " + fileName;
            Logger.WriteException(ex);
            return false;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Sets the top/bottom/middle operator, its count and field
    /// </summary>
    /// <param name="op"></param>
    /// <param name="count"></param>
    /// <param name="field"></param>
    public void SetTop(TopOperator op, int count, string field)
    {
      // No checks are made here, unlike ParseTop, which requires a positive count; only the cached
      // query text is reset.
      m_topOp = op;
      m_topCount = count;
      m_topField = field;
      m_Query = null;
    }

    public void GetTop(out TopOperator op, out int count, out string field)
    {
      // Returns the current TOP settings.
      op = m_topOp;
      count = m_topCount;
      field = m_topField;
    }

    private void ParseTop(FCLexer lex)
    {
      // TOP needs a positive integer count and then a field, for example "TOP 5 price".
      FCToken tok = lex.NextToken();
      if (tok.TokenKind != FCTokenKind.Int)
        throw new AceException("badly formed TOP: ({0})", GetTokVal(tok));

      m_topCount = (int)tok.Value;
      if (m_topCount <= 0) throw new AceException("bad TOP count {0}", m_topCount);

      Field f = ParseField(lex);
      if (f == null) throw new AceException("badly formed TOP field");

      m_topField = f.FullSymbol;
    }

    /// <summary>
    /// Returns the live list; changes made through it bypass the query cache.
    /// </summary>
    public List<string> SortFields { get { return m_sortFields; } }

    /// <summary>
    /// Reads comma-separated fields, each optionally followed by ASC or DESC; DESC appends '-'.
    /// Example: "price desc, name" gives ["price-", "name"].
    /// </summary>
    private void ParseSort(FCLexer lex)
    {

      while (true)
      {
        Field f = ParseField(lex);
        if (f == null)
          break;

        string s = f.FullSymbol;

        // Check obsolete sort suffixes asc & desc

        FCToken ot = lex.PeekToken();
        // The direction word is checked on the lowercased peeked token and consumed only when it
        // is asc or desc.
        string dir = ot.Token.ToLower();

        if (dir == "asc" || dir == "desc")
        {
          ot = lex.NextToken();  // Just read next word as direction and continue

          if (dir == "desc")
          {
            s += "-";   // append '-' for descending
          }
        }

        m_sortFields.Add(s);

        if (lex.PeekToken().Token != ",")
          break;
        lex.NextToken();
      }
    }

    // ***************** context


    public void SetContextValue(string key, string val)
    {
      // Creates an empty context on first use. Both locks are on this instance and re-entrant, so
      // the Context setter inside does not block.
      lock (this)
      {
        if (this.Context == null) this.Context = new Context("");
        this.Context[key] = val;
      }
    }


    public string GetContextValue(string key)
    {
      // Returns null when the cluster has no context.
      if (this.Context == null) return null;
      return this.Context[key];
    }

    public virtual Context Context
    {
      get { return m_Context; }
      set
      {
        // Writers wait for any Parse running on this instance, since Parse holds the same lock.
        lock (this)
        {
          m_Context = value;
        }
      }
    }

    //*********


    public ExpNode Filter
    {
      // Replacing the tree directly leaves the cached query text as it is.
      get { return m_Filter; }
      set { m_Filter = value; }
    }


    public void SetColumns(FieldInfoList columns)
    {
      // A new list is built, so the caller's list is not kept as the columns.
      m_Columns = new FieldInfoList();
      AddFields(columns);
      m_Query = null;
    }

    public FieldInfoList Columns
    {
      // Returns the live list that SELECT, collection and aggregation all read.
      get { return m_Columns; }
    }

    /// <summary>
    /// Cluster elements
    /// </summary>
    public List<ClusterElement> Elements
    {
      // Returns the live FROM list; JoinClusters adds through it.
      get { return m_Elements; }
    }


    public virtual void AddField(FieldInfo field)
    {
      m_Columns.Add(field);
    }

    public virtual void InsertField(int index, FieldInfo field)
    {
      // Index may equal Count, which appends at the end.
      if (index < 0 || index > m_Columns.Count)
      {
        throw new AceException("Cluster InsertField() - bad column index {0} (count={1})", index, m_Columns.Count);
      }
      m_Columns.Insert(index, field);
      m_Query = null;
    }

    public virtual void AddFields(FieldInfoList fields)
    {
      m_Columns.AddRange(fields);
    }

    public virtual void InsertFields(int index, FieldInfoList fields)
    {
      // Same range rule as InsertField.
      if (index < 0 || index > m_Columns.Count)
      {
        throw new AceException("Cluster InsertFields() - bad column index {0} (count={1})", index, m_Columns.Count);
      }
      m_Columns.InsertRange(index, fields);
    }

    /// <summary>
    /// Reloads filtered cluster from its query, or from the string that last failed to parse
    /// </summary>
    public void Reload()
    {
      // Retries the text that last failed to parse; otherwise uses Query, which ToString rebuilds
      // when it is not cached. Failures are logged, not thrown.
      if (m_StringToParse == null) m_StringToParse = Query;

      try
      {
        Parse(m_StringToParse);
      }
      catch (Exception ex)
      {
        Logger.WriteException(ex, "failed to reload filtered cluster from: " + m_StringToParse);
      }
    }

    /// <summary>
    /// Clears possibly expanded cluster items
    /// </summary>
    public virtual void Clear()
    {
      // Empties the FROM list and the expanded list in place; m_expandedList is the same object
      // that may sit in the static cache.
      m_Elements.Clear();
      m_expandedList.Clear();
      m_simple = true;
      // Marked as expanded so that GetAllItems returns the empty list without expanding.
      Expanded = true;
      // An empty string, not null, so Query and ToString return it as is.
      m_Query = string.Empty;
    }


    /// <summary>
    /// Cluster Query
    /// </summary>
    /// <returns></returns>
    public string Query
    {
      get
      {
        // Rebuilt lazily from the fields when no text is cached.
        if (m_Query != null) return m_Query;
        m_Query = ToString();

        return m_Query;
      }
      set
      {
        // Setting the same text does nothing. Null only drops the cache, and any other value is
        // parsed in full.
        if (m_Query == value) return;
        m_Query = value;
        if (m_Query != null)
          Parse(m_Query);
      }
    }

    /// <summary>
    /// Creates string from list of fields
    /// </summary>
    /// <param name="fields"></param>
    /// <param name="core"></param>
    /// <returns></returns>
    public static string FieldInfoListTostring(FieldInfoList fields, ICoreBase core)
    {
      // Writes each field's FullSymbol and adds only the modifiers that differ from Core's base
      // definition, looked up with an empty user id, so the text reads back through
      // ParseFieldInfoList. Example: price with width 12 where the base width is 10 gives
      // "price:12".
      string rval = "";

      foreach (FieldInfo fi in fields)
      {
        // Fields with an empty FullSymbol are left out.
        if (string.IsNullOrEmpty(fi.FullSymbol)) continue;

        if (rval != "") rval += " , ";

        FieldInfo orifi = core.GetFieldInfo(fi.FullSymbol, "");

        string pres = fi.FullSymbol;

        // A format is written, quoted, only when it is set, non-empty and not equal to the base
        // formatter.
        if (fi.Formatter != null
          && !string.IsNullOrEmpty(fi.Formatter.FormatString)
          && !fi.Formatter.Equals(orifi.Formatter))
          pres += ":\"" + fi.Formatter.ToString() + "\"";

        // A width of 0 means unset and is never written.
        if (fi.Width != 0 && fi.Width != orifi.Width) pres += ":" + fi.Width;
        // A weighted aggregate also writes its "*field" part, so ParseFieldInfoList finds the
        // weight field.
        if (fi.AggFunc != orifi.AggFunc)
        {
          var faf = fi.AggFunc.ToString();
          if (IsWagg(fi.AggFunc) && fi.WavgField != null) faf += "*" + fi.WavgField.FullSymbol;

          pres += ":" + faf;
        }
        // A caption is written only when it differs from the base caption and from one fixed text.
        // A caption containing a double quote is rewritten on the next lines and wrapped in single
        // quotes.
        if (!string.IsNullOrEmpty(fi.Header) && fi.Header != orifi.Header
            && fi.Header != "מתעדכן")
        {
          string f = fi.Header;
          if (f.Contains('"'))
          {
            f += "\"".R() / "";
            pres += " '" + f + "'";
          }
          else
          {
            pres += " \"" + f + "\"";
          }
        }

        rval += pres;
      }
      return rval;
    }

    /// <summary>
    /// Creates string that represents Filtered Cluster's query 
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
      // Clauses are written in a fixed order, SELECT, FROM, WHERE, TOP, SORTBY, CONTEXT, HEADERS,
      // COLLECT, each after a newline and a space; the result is cached.
      if (m_Query != null) return m_Query;

      string s = string.Empty;

      if (m_Columns.Count != 0)
      {
        s += "SELECT ";
        // retry serializing the columns a limited number of times
        int retries = 0;
        // Failures are logged and retried; the exception is thrown on the twelfth failed attempt,
        // when retries has reached 11.
        while (true)
        {
          try
          {
            s += FieldInfoListTostring(m_Columns, Core);
          }
          catch (Exception e)
          {
            Logger.WriteException(e, "Cluster.ToString() - serializing columns");
            if (retries++ > 10)
            {
              throw new Exception("Cluster.tostring() rethrow: ", e);
            }
            continue;
          }
          break;
        }
      }

      if (!string.IsNullOrEmpty(s))
      {
        s += Environment.NewLine + " ";
      }

      // FROM is always written, even for an empty element list.
      s += "FROM ";

      string sb = "";
      for (int i = 0; i < m_Elements.Count; i++)
      {
        if (sb != "") sb += ' ';
        sb += m_Elements[i].ToString();
      }
      s += sb;

      // check if filter exists
      if (m_Filter != null)
      {
        s += Environment.NewLine + " WHERE ";
        s += m_Filter.ToString();
      }

      if (m_topOp != TopOperator.None)
      {
        s += Environment.NewLine + " ";

        switch (m_topOp)
        {
          case TopOperator.Top:
            s += "TOP";
            break;
          case TopOperator.Bottom:
            s += "BOTTOM";
            break;
          case TopOperator.Middle:
            s += "MIDDLE";
            break;
          default:
            throw new AceException("unknown top operator {0}", m_topOp);
        }

        s += " " + m_topCount + " " + m_topField;
      }

      // Each sort field ending in '-' is written without it and followed by DESC, the form
      // ParseSort reads back.
      if (m_sortFields.Count > 0)
      {
        s += Environment.NewLine + " SORTBY ";
        string F = "";
        foreach (String sf in m_sortFields)
        {
          if (F != "") F += ',';
          var mf = sf;
          var desc = "";
          if (mf == "\\-\\s*$".R()) { mf = rx.Pre; desc = " DESC"; }
          F += mf + desc;
        }
        s += F;
      }

      // The context is written quoted so that Parse's CONTEXT clause reads it back as a string
      // token.
      if (m_Context != null)
      {
        s += Environment.NewLine + " CONTEXT '" + m_Context.ToString() + "'";
      }

      {
        // Options are joined with commas in the set's enumeration order.
        var hcs = new HashSet<string>(HeadersOption);
        if (hcs.Count > 0)
        {
          s += Environment.NewLine + " HEADERS ";

          s += String.Join(",", hcs);
        }
      }

      // COLLECT is written whenever collecting is on, with ON and the tracked fields when there
      // are any.
      if (m_CollectedValues != null)
      {
        s += Environment.NewLine + " COLLECT";
        if (m_CollectFields != null && m_CollectFields.Count > 0)
          s += " ON " + String.Join(",", m_CollectFields);
      }

      // The built text is cached until a mutator resets it.
      m_Query = s;

      return m_Query;

    }


    /// <summary>
    /// Like ToString without the SELECT, SORTBY and HEADERS clauses; it is neither cached nor read
    /// from the cache.
    /// </summary>
    public string ToShortString()
    {
      string s = string.Empty;

      // Items, headers, operators and chains, and optional context

      s += "FROM ";

      var sb = "";
      for (int i = 0; i < m_Elements.Count; i++)
      {
        if (sb != "") sb += ' ';
        sb += m_Elements[i].ToString();
      }
      s += sb;

      // check if filter exists
      if (m_Filter != null)
      {
        s += Environment.NewLine + " WHERE ";
        s += m_Filter.ToString();
      }

      if (m_topOp != TopOperator.None)
      {
        s += Environment.NewLine + " ";

        switch (m_topOp)
        {
          case TopOperator.Top:
            s += "TOP";
            break;
          case TopOperator.Bottom:
            s += "BOTTOM";
            break;
          case TopOperator.Middle:
            s += "MIDDLE";
            break;
          default:
            throw new AceException("unknown top operator {0}", m_topOp);
        }

        s += " " + m_topCount + " " + m_topField;
      }

      if (m_Context != null)
      {
        s += Environment.NewLine + " CONTEXT '" + m_Context.ToString() + "'";
      }

      if (m_CollectedValues != null)
      {
        s += Environment.NewLine + " COLLECT";
        if (m_CollectFields != null && m_CollectFields.Count > 0)
          s += " ON " + String.Join(",", m_CollectFields);
      }

      return s;
    }


    public HashSet<string> HeadersOption
    {
      // The setter replaces the set object; JoinClusters uses it to install copies.
      get
      {
        return m_headersOption;
      }
      set
      {
        m_headersOption = value;
      }
    }

    // applies filter to element and context
    public bool CheckCondition(Item item, Context context = null)
    {
      // Requires a filter to be set; only a bool true result passes, and NIC or any other value
      // fails.
      object val = m_Filter.Eval(new ExpNodeClasterDataField(Core, UserId, item, context));
      return (val is bool && ((bool)val));
    }

    public bool Unused { get; set; }

    /// <summary>
    /// Collecting clusters report high priority.
    /// </summary>
    public bool HighPriority { get { return IsCollecting; } }

    /// <summary>
    /// Set by DoFilter when any item's filter result was NIC, and keeps Done false.
    /// </summary>
    private bool m_FilterHasNIC;

    /// <summary>
    /// Compares the FROM elements in order, header options as sets, the filter through IsEqualSlow,
    /// the TOP settings, sort fields in order and the context. Columns and collect settings are not
    /// compared. A null argument throws.
    /// </summary>
    public bool SameItems(Cluster cluster)
    {
      if (cluster == null)
        throw new AceException("null cluster");


      if (m_Elements.Count != cluster.m_Elements.Count)
        return false;

      for (int i = 0; i < m_Elements.Count; i++)
      {
        if (!m_Elements[i].Equals(cluster.m_Elements[i]))
          return false;
      }

      if (!m_headersOption.SetEquals(cluster.m_headersOption))
      {
        return false;
      }

      // When only the other cluster has a filter, the clusters differ; when this one has a filter,
      // IsEqualSlow decides.
      if (m_Filter == null && cluster.m_Filter != null) return false;
      if (m_Filter != null && !m_Filter.IsEqualSlow(cluster.m_Filter)) return false;

      if (m_topOp != cluster.m_topOp) return false;
      if (m_topCount != cluster.m_topCount) return false;
      if (m_topField != cluster.m_topField) return false;

      // Sort field order matters: the same fields in a different order make the clusters differ.
      if (m_sortFields.Count != cluster.m_sortFields.Count) return false;

      for (int i = 0; i < m_sortFields.Count; i++)
      {
        if (m_sortFields[i] != cluster.m_sortFields[i]) return false;
      }
      // Same null handling as for the filter, through Context's own Equals.
      if (m_Context == null && cluster.m_Context != null) return false;
      if (m_Context != null && !m_Context.Equals(cluster.m_Context)) return false;
      return true;
    }




    /// <summary>
    /// Copies only the computed results, the expanded, filtered and collapsed lists, into new
    /// lists, along with the simple and expanded flags; elements, columns and filter are left
    /// untouched.
    /// </summary>
    public void CopyItemsFrom(Cluster cluster)
    {
      if (cluster == null)
        throw new AceException("copy items: null cluster");

      if (cluster.m_expandedList != null)
        m_expandedList = new List<ClusterElement>(cluster.m_expandedList);
      else
        m_expandedList = null;
      m_simple = cluster.m_simple;

      m_expanded = cluster.m_expanded;

      // Registers the copied expansion in the shared cache so that this instance does not expand
      // again.
      if (m_expandedList != null && m_expanded)
        lock (m_ExpandedClusters)
          m_ExpandedClusters[this] = m_expandedList;

      if (cluster.m_FilteredList != null)
        m_FilteredList = new List<ClusterElement>(cluster.m_FilteredList);
      else
        m_FilteredList = null;

      if (cluster.m_CollapsedList != null)
        m_CollapsedList = new List<ClusterElement>(cluster.m_CollapsedList);
      else
        m_CollapsedList = null;
    }

    /// <summary>
    /// Set by DoFilter and read by GetResultItems, DoCollapse and DoAggregate; Parse does not reset
    /// it.
    /// </summary>
    private List<ClusterElement> m_FilteredList;

    /// <summary>
    /// Set by DoCollapse, read first by GetResultItems, and required by Done.
    /// </summary>
    private List<ClusterElement> m_CollapsedList;

    /// <summary>
    /// Set by DoAggregate and cleared by Parse.
    /// </summary>
    private bool m_AggDone;


    /// <summary>
    /// Higher numbers bind tighter. "", "(" and ")" are 0, so they reduce everything back to a
    /// parenthesis or the start. ',' at 1 builds value lists for in and notin, and '-' at 9 also
    /// serves as unary minus. Example: "a = 1 or b &lt; 2" parses as (a = 1) or (b &lt; 2).
    /// </summary>
    private static readonly Dictionary<string, int> OpLevel =  // precedence of where operators
new Dictionary<string, int> { { "", 0 }, { "(", 0 }, { ")", 0 }, { ",", 1 }, { "or", 2 }, { "and", 3 }, { "not", 4 }, { "like", 6 }, { "notlike", 6 }, { "contains", 6 }, { "notcontains", 6 }, { "beginswith", 6 }, { "in", 7 }, { "notin", 7 }, { "=", 7 }, { "<>", 7 }, { "<=", 8 }, { ">=", 8 }, { "<", 8 }, { ">", 8 }, { "+", 9 }, { "-", 9 }, { "*", 10 }, { "/", 10 }, { "**", 11 } };

    /// <summary>
    /// Clears Cluster cache
    /// </summary>
    public void ClearCache()
    {
      // Drops only this instance's cached expansion; the filtered and collapsed lists remain.
      this.Expanded = false;
    }
  }

}
