/*
 * Carries the per-path query options of an expanded path: count, filter, order-by, nested
 * select-and-expand, search, top, skip and skip token. The class only stores these options and
 * applies none of them. Top and Skip are nullable, so an absent value stays distinct from zero.
 */
namespace Galdezo.Rest.QueryParser {
  public sealed class RestExpandPath : RestSelectedPath {
    private bool count;
    private RestFilterOption filter;
    private RestOrderByOption orderBy;
    private RestSelectAndExpandOption selectAndExpand;
    private RestSearchOption search;
    private int? top;
    private int? skip;
    private string skipToken;

    public bool Count {
      get { return this.count; }
      set { this.count = value; }
    }

    public RestFilterOption Filter {
      get { return this.filter; }
      set { this.filter = value; }
    }

    public RestOrderByOption OrderBy {
      get { return this.orderBy; }
      set { this.orderBy = value; }
    }

    public RestSelectAndExpandOption SelectAndExpand {
      get { return this.selectAndExpand; }
      set { this.selectAndExpand = value; }
    }

    public RestSearchOption Search {
      get { return this.search; }
      set { this.search = value; }
    }

    public int? Top {
      get { return this.top; }
      set { this.top = value; }
    }

    public int? Skip {
      get { return this.skip; }
      set { this.skip = value; }
    }

    public string SkipToken {
      get { return this.skipToken; }
      set { this.skipToken = value; }
    }

    /// <summary>
    /// The source path goes to the RestSelectedPath base, and every option starts as false or null.
    /// </summary>
    internal RestExpandPath(RestPath source) : base(source) {
    }
  }
}
