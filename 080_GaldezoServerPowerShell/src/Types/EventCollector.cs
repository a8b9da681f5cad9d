/*
 * Read-only wrappers present event collector settings from the API: a base holds the fields shared
 * by every collector, and subclasses add the Microsoft Sentinel and Splunk destination settings.
 * Each subclass passes its API object to the base constructor and also keeps it in its own field
 * under the specific type, so both levels read the same object.
 */
using System;
using System.Collections.Generic;

namespace Galdezo.Server.PowerShell.Types
{
	using API = Galdezo.API.Server.V3;
	public class EventCollector : Entity<Guid>
	{
		private readonly API.EventCollector _EventCollector;

		public string Name
		{
			get { return _EventCollector.Name; }
		}

		public string Type
		{
			get { return _EventCollector.Type; }
		}

		public string[] Filters
		{
			get { return _EventCollector.Filters; }
		}

		public string[] AuditingFilters
		{
			get { return _EventCollector.AuditingFilters; }
		}

		public string Description
		{
			get { return _EventCollector.Description; }
		}

		public bool Enabled
		{
			get { return _EventCollector.Enabled; }
		}

		/// <summary>
		/// The base constructor reads collector.ID before this body runs, so a null collector
		/// throws NullReferenceException here.
		/// </summary>
		internal EventCollector(API.EventCollector collector) : base(collector.ID)
		{
			_EventCollector = collector;
		}

		internal API.EventCollector GetCollector()
		{
			return _EventCollector;
		}
	}

	public class EventCollectorMicrosoftSentinel : EventCollector
	{
		private readonly API.EventCollectorMicrosoftSentinel _Sentinel;

		public string WorkspaceID
		{
			get { return _Sentinel.WorkspaceID; }
		}

		public string Key
		{
			get { return _Sentinel.Key; }
		}

		public string Uri
		{
			get { return _Sentinel.Uri; }
		}

		internal EventCollectorMicrosoftSentinel(API.EventCollectorMicrosoftSentinel sentinel) : base(sentinel)
		{
			_Sentinel = sentinel;
		}

		/// <summary>
		/// This hides the base GetCollector rather than overriding it. The method that runs is
		/// chosen by the reference's static type, and a call through an EventCollector variable
		/// returns the same object typed as the base.
		/// </summary>
		internal new API.EventCollectorMicrosoftSentinel GetCollector()
		{
			return _Sentinel;
		}
	}

	public class EventCollectorSplunk : EventCollector
	{
		private readonly API.EventCollectorSplunk _Splunk;

		public API.EntityRef ClientCertificateRef
		{
			get { return _Splunk.ClientCertificateRef; }
		}

		public string Uri
		{
			get { return _Splunk.Uri; }
		}

		public string AccessToken
		{
			get { return _Splunk.AccessToken; }
		}

		public Dictionary<string, string> EventTags
		{
			get { return _Splunk.EventTags; }
		}

		internal EventCollectorSplunk(API.EventCollectorSplunk splunk) : base(splunk)
		{
			_Splunk = splunk;
		}

		internal new API.EventCollectorSplunk GetCollector()
		{
			return _Splunk;
		}
	}
}
