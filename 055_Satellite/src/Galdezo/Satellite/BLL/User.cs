using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Satellite.DAL;
using System;

namespace Galdezo.Satellite.BLL
{
  /// <summary>
  /// An entity representing the user object.
  /// </summary>
  public class User : Entity<Guid, DAL.User>
  {
    /// <summary>
    /// The raw password that was set, if any.
    /// </summary>
    private string password;

    /// <summary>
    /// The type of this entity.
    /// </summary>
    protected override AuthorizationType Authorization => AuthorizationType.Self;

    /// <summary>
    /// Returns the parent of this object.
    /// </summary>
    public override Entity Parent
    {
      get { return null; }
    }

    /// <summary>
    /// Gets or sets the username.
    /// </summary>
    [RestProperty(Required = true, Nullable = false, Searchable = true)]
    public string Username
    {
      get { return  data.Username; }
      set { data.Username = value; }
    }

    /// <summary>
    /// Gets or sets if the object is enabled.
    /// </summary>
    [RestProperty]
    public bool Enabled
    {
      get { return data.Enabled; }
      set { data.Enabled = value; }
    }

    /// <summary>
    /// Gets or sets the display name for the user.
    /// </summary>
    [RestProperty(Searchable = true)]
    public string DisplayName
    {
      get { return data.DisplayName; }
      set { data.DisplayName = value; }
    }

    /// <summary>
    /// Sets the password to the given raw value. (Will be hashed)
    /// </summary>
    [RestProperty(Required = true, Nullable = false)]
    public string Password
    {
      set { password = value; }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="User" /> class.
    /// </summary>
    public User() : base(new DAL.User() { Enabled = true })
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="User" /> class.
    /// </summary>
    /// <param name="data">The data to create with.</param>
    internal User(DAL.User data) : base(data)
    {
    }

    /// <summary>
    /// Writes the model values back through to the Database.
    /// </summary>
    /// <param name="context">The context (if any) under which to load. This is in almost all cases used to supply
    /// security credentials to the request.</param>
    /// <param name="state">The object state that is to be committed.</param>
    public override void Commit(EnvironmentContext context, DataObjectState state)
    {
      // Security check based on whether the object is new or an modification.
      if (!Authorized(context, state == DataObjectState.New ? "DAL.USER.ADD" : "DAL.USER.MODIFY"))
      {
        throw new RestAccessDeniedException();
      }

      // Only update the password when a new one was given.
      if (password != null)
      {
        data.Password = password.Length == 0 ? null : Users.HashPassword(password);
      }

      // Try to write and let the host figure this one out.
      try
      {
        if (state == DataObjectState.New)
        {
          Galdezo.Satellite.DAL.Users.Add(data);
        }
        else
        {
          Galdezo.Satellite.DAL.Users.Modify(data);
        }
      }
      catch (DalException ex)
      {
        if (ex is DalDuplicateException)
        {
          throw new RestDuplicateResourceException("Der Benutzername existiert bereits.");
        }
        throw;
      }
    }

    /// <summary>
    /// Requests the deletion of the given resource.
    /// </summary>
    public override void Delete(EnvironmentContext context)
    {
      // Security check for the deletion.
      if (!Authorized(context, "DAL.USER.DELETE"))
      {
        throw new RestAccessDeniedException();
      }
      Galdezo.Satellite.DAL.Users.Remove(data.ID);
    }
  }
}
