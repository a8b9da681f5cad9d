/*
 * Defines the runtime holder for a lambda's range variable and the shared base for lambda nodes.
 * Each lambda node applies an expression to a source collection under a declared range variable
 * and has the model's bool type.
 */
using System;
using System.Linq.Expressions;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser {
  public sealed class RangeVariable {
    private readonly RangeVariableType type;
    /// <summary>
    /// Value is settable, while Name and Type are read through from the RangeVariableType
    /// declaration.
    /// </summary>
    private object value;

    public string Name {
      get { return type.Name; }
    }

    public RestType Type {
      get { return type.Type; }
    }

    public object Value {
      get { return this.value; }
      set { this.value = value; }
    }

    internal RangeVariable(RangeVariableType type) {
      this.type = type;
    }
  }

  /// <summary>
  /// Subclasses decide how Expression is applied to the items of Source. This base only stores the
  /// parts and fixes the node's type to bool.
  /// </summary>
  public abstract class RestLambdaNode : RestSingleValueNode {
    private readonly RestType type;
    private readonly RangeVariableType rangeVariable;
    private readonly RestCollectionNode source;
    private readonly RestSingleValueNode expression;

    public override RestType TypeReference {
      get { return this.type; }
    }

    public RangeVariableType RangeVariable {
      get { return this.rangeVariable; }
    }

    public RestCollectionNode Source {
      get { return this.source; }
    }

    public RestSingleValueNode Expression {
      get { return this.expression; }
    }

    internal RestLambdaNode(RestModel model, RestCollectionNode source, RangeVariableType rangeVariable, RestSingleValueNode expression) {
      this.type = model.Get(typeof(bool), true);
      this.rangeVariable = rangeVariable;
      this.source = source;
      this.expression = expression;
    }
  }
}
