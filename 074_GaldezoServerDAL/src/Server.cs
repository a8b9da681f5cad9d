/*
 * Server stores one server record as a Guid-keyed DataObject: name, type, FQDN, IP, version, URL,
 * RPC string, maintenance flag and a byte-array secret, each exposed through an unchecked
 * property. The parameterless constructor creates a New object with an id from
 * SequentialGuid.NewGuid(), and the Guid constructor builds a ReadOnly object for an existing id.
 */
using System;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	public class Server : DataObject<Guid>
	{
		private Guid parent;
		private string name;
		private byte type;
		private string fqdn;
		private string ip;
		private string version;
		private string url;
		private bool maintenance;
		private string description;
		private string rpc;
		private byte[] secret;
		
		public Guid Parent
		{
			get { return parent; }
			set { parent = value; }
		}
		
		public string Name
		{
			get { return name; }
			set { name = value; }
		}
		
		public byte Type
		{
			get { return type; }
			set { type = value; }
		}
		
		public string FQDN
		{
			get { return fqdn; }
			set { fqdn = value; }
		}
		
		public string IP
		{
			get { return ip; }
			set { ip = value; }
		}
		
		public string Version
		{
			get { return version; }
			set { version = value; }
		}
		
		public string URL
		{
			get { return url; }
			set { url = value; }
		}
		
		public bool Maintenance
		{
			get { return maintenance; }
			set { maintenance = value; }
		}
		
		public string Description
		{
			get { return description; }
			set { description = value; }
		}
		
		public string RPC
		{
			get { return rpc; }
			set { rpc = value; }
		}
		
		/// <summary>
		/// The getter returns the stored array itself, so any bytes changed through the returned
		/// reference also change in this object.
		/// </summary>
		public byte[] Secret
		{
			get { return secret; }
			set { secret = value; }
		}
		
		public Server() : base(DataObjectState.New, SequentialGuid.NewGuid())
		{
		}
		
		public Server(Guid id) : base(DataObjectState.ReadOnly, id)
		{
		}
	}
}
