/*
 * Holds one session per configured server and hands them out in preference order: available
 * servers first, then lower priority values, with a random order among equals. Each enumeration
 * sorts a fresh copy, so the stored list keeps its construction order.
 */
using Galdezo.Server.IdentitySource.Ldap;
using System;
using System.Collections.Generic;

class LdapSessionCollection : IEnumerable<LdapSession>
{
	static readonly Random rnd = new Random(Environment.TickCount * 31 + System.Threading.Thread.CurrentThread.ManagedThreadId);

	private readonly List<LdapSession> clients = new List<LdapSession>();

	internal int Count => clients.Count;

	internal LdapSessionCollection(Provider.Config conf, System.Net.NetworkCredential credential)
	{
		// A null server list leaves the collection empty, so enumeration yields nothing.
		if (conf.servers != null)
		{
			foreach (var server in conf.servers)
				clients.Add(new LdapSession(conf, server, credential));
		}
		clients.Sort((x, y) => x.Priority.CompareTo(y.Priority));
	}

	public IEnumerator<LdapSession> GetEnumerator()
	{
		var shuffled = new List<LdapSession>(clients.Count);
		foreach (var client in clients)
			shuffled.Add(client);
		shuffled.Sort((x, y) =>
		{
			// false sorts before true, so sessions inside their thirty-second disabled window come
			// last.
			var result = x.IsUnavailable.CompareTo(y.IsUnavailable);
			if (result != 0)
				return result;
			result = x.Priority.CompareTo(y.Priority);
			if (result != 0)
				return result;
			// Ties are broken by comparing two random draws from 0 to 15, so the order among
			// servers of equal priority and availability varies from one enumeration to the next.
			return rnd.Next(16).CompareTo(rnd.Next(16));
		});
		return shuffled.GetEnumerator();
	}
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
