/*
 * Holds one message record as a Guid-keyed data object, with a parent Guid, a type byte, creation
 * and optional modification stamps, a subject and content. The parameterless constructor starts
 * the base in state New with a fresh id from SequentialGuid.NewGuid(), while the Guid constructor
 * takes a given id in state ReadOnly.
 */
using System;

using Galdezo.Common;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
  public class Message : DataObject<Guid>
  {
    Guid m_Parent;
    byte m_Type;
    DateTime m_CreatedAt;
    string m_CreatedBy;
    /// <summary>
    /// Nullable, unlike CreatedAt, so a message can carry no modification time at all.
    /// </summary>
    DateTime? m_ModifiedAt;
    string m_ModifiedBy;
    string m_Subject;
    string m_Content;

    public Guid Parent
    {
      get { return m_Parent; }
      set { m_Parent = value; }
    }

    public byte Type
    {
      get { return m_Type; }
      set { m_Type = value; }
    }

    public DateTime CreatedAt
    {
      get { return m_CreatedAt; }
      set { m_CreatedAt = value; }
    }

    public string CreatedBy
    {
      get { return m_CreatedBy; }
      set { m_CreatedBy = value; }
    }

    public DateTime? ModifiedAt
    {
      get { return m_ModifiedAt; }
      set { m_ModifiedAt = value; }
    }

    public string ModifiedBy
    {
      get { return m_ModifiedBy; }
      set { m_ModifiedBy = value; }
    }

    public string Subject
    {
      get { return m_Subject; }
      set { m_Subject = value; }
    }

    public string Content
    {
      get { return m_Content; }
      set { m_Content = value; }
    }

    public Message() 
      : base(DataObjectState.New, SequentialGuid.NewGuid())
    {
    }

    /// <summary>
    /// All fields keep their default values here until the caller sets the properties.
    /// </summary>
    public Message(Guid id)
      : base(DataObjectState.ReadOnly, id)
    {
    }
  }
}
