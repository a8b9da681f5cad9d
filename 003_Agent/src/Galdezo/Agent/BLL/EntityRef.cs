/*
 * Converts entity and content references between the API message, data-layer and shared models,
 * and exposes a data-layer reference as a read-only REST resource. Each static Create returns null
 * for null input and tests for the content subtype first, so a content reference keeps its file
 * name, hash and size instead of being cut down to ID, name and type.
 */
namespace Galdezo.Agent.BLL
{
  using Galdezo.Rest;

  [RestResource]
  public sealed class EntityRef
  {
    /// <summary>
    /// The three REST properties read from this record on each access instead of copying its
    /// values.
    /// </summary>
    private readonly Galdezo.Agent.DAL.EntityRef data;

    [RestProperty]
    public System.Guid ID => data.ID;

    [RestProperty]
    public Galdezo.Agent.Shared.EntityType Type => (Galdezo.Agent.Shared.EntityType)data.Type;

    [RestProperty]
    public string Name => data.Name;

    internal EntityRef(Galdezo.Agent.DAL.EntityRef data)
    {
      this.data = data;
    }

    internal static Galdezo.Agent.Shared.ContentRef Create(Galdezo.Agent.DAL.ContentRef content)
    {
      if (content == null) return null;
      // The stored numeric type is cast directly to the shared EntityType enum, with no range
      // check.
      return new Galdezo.Agent.Shared.ContentRef() { ID = content.ID, FileName = content.FileName, Hash = content.Hash, Name = content.Name, Size = content.Size, Type = (Galdezo.Agent.Shared.EntityType)content.Type };
    }

    internal static Galdezo.Agent.Shared.EntityRef Create(Galdezo.Agent.DAL.EntityRef data)
    {
      if (data is Galdezo.Agent.DAL.ContentRef content) return Create(content);
      if (data != null) return new Galdezo.Agent.Shared.EntityRef() { ID = data.ID, Name = data.Name, Type = (Galdezo.Agent.Shared.EntityType)data.Type };
      return null;
    }

    internal static Galdezo.Agent.DAL.ContentRef Create(Galdezo.API.ServerAgent.V1.ContentRef data)
    {
      if (data == null) return null;

      // The API hash is converted to a byte array through ConvertBytes before it is stored in the
      // data-layer reference.
      return new Galdezo.Agent.DAL.ContentRef()
      {
        ID = data.ID,
        Type = data.Type,
        Name = data.Name,
        FileName = data.FileName,
        Hash = Galdezo.Common.ConvertBytes.ToByteArray(data.Hash),
        Size = data.Size
      };
    }

    internal static Galdezo.Agent.DAL.EntityRef Create(Galdezo.API.ServerAgent.V1.EntityRef data)
    {
      if (data == null) return null;

      if (data is Galdezo.API.ServerAgent.V1.ContentRef content) return Create(content);

      return new Galdezo.Agent.DAL.EntityRef()
      {
        ID = data.ID,
        Type = data.Type,
        Name = data.Name
      };
    }

  }
}
