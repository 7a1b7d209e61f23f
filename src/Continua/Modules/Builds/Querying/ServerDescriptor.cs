/*
 * Exposes server facts (time, install path, host name, URL) as named members; TryGetMember
 * resolves a name to a child descriptor, and GetMemberNames lists the same five names.
 */
using System;
using System.Collections.Generic;

using Continua.Querying.Descriptors;
using Continua.Shared;

namespace Continua.Modules.Builds.Querying
{
	public class ServerDescriptor : Descriptor
	{
		/// <summary>
		/// On the agent side this is read as DateTime ticks, so "Now" there is a fixed instant
		/// rather than the running clock.
		/// </summary>
		private long _serverOffset;
		private bool _agentSide;
		private string _hostUrl;
		private string _hostName;
	
		public ServerDescriptor(long serverOffset, bool agentSide, string hostUrl, string hostName)
		{
			_serverOffset = serverOffset;
			_agentSide = agentSide;
			_hostUrl = hostUrl;
			_hostName = hostName;
		}

		public override bool TryGetMember(string name, out IDescriptor descriptor)
		{
			// Lowercasing makes lookup case-insensitive, so "NowUtc" from GetMemberNames matches
			// "nowutc".
			switch (name.ToLower())
			{
				case "now":
					if (this._agentSide)
					{
						var dt = new DateTime(_serverOffset);
						
						descriptor = new DateTimeDescriptor(dt);
					}
					else
					{
						descriptor = new DateTimeDescriptor(DateTime.Now);
					}
					
					break;
				case "nowutc":
					descriptor = new DateTimeDescriptor(DateTime.UtcNow);
					break;
				case "installpath":
					descriptor = new TextDescriptor(Continua.Shared.Constants.ApplicationDirectoryPath);
					break;
				case "hostname":
					descriptor = new TextDescriptor(_hostName);
					break;
				case "url":
					descriptor = new TextDescriptor(_hostUrl);
					break;
				default:
					// Unknown names give false with a null descriptor.
					descriptor = null;
					return false;
			}

			return true;
		}

		public override object GetValue()
		{
			// The process's machine name, not the _hostName passed in.
			return Environment.MachineName;
		}

		public override IEnumerable<string> GetMemberNames()
		{
			return new[]
			{
				"Now",
				"NowUtc",
				"Hostname",
				"InstallPath",
				"Url"
			};
		}
	}
}
