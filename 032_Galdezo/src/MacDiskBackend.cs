#nullable enable

using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using Galdezo.Agent.Shared;
using Galdezo.Common;
using Galdezo.PList;

[SupportedOSPlatform("osx")]
internal sealed class MacDiskBackend : IAgentLogger
{
	private static List<string> List( string path )
	{
		var process = Process.Start(new ProcessStartInfo(TextResolver.ResolveText("", 58952))
		{
			ArgumentList =
			{
				TextResolver.ResolveText("", 63661),
				TextResolver.ResolveText("", 58256)
			},
			UseShellExecute = false,
			RedirectStandardError = true,
			RedirectStandardOutput = true
		});

		Dictionary<string, object?>? output;
		using (var stream = new MemoryStream())
		{
			process.StandardOutput.BaseStream.CopyTo(stream);
			output = PList.Parse(stream);
		}
		using (process)
		{
			process.WaitForExit();
		}

		var res = new List<string>();

		if (!output.ContainsKey(TextResolver.ResolveText("", 59508)))
		{
			return res;
		}

		foreach (Dictionary<string, object?> mh in output[TextResolver.ResolveText("", 59508)] as List<object>)
		{
			if (IDictionaryExtensions.TryGetValue<string>(mh, TextResolver.ResolveText("", 59134), out var p) && p?.Equals(path) == true && mh.ContainsKey(TextResolver.ResolveText("", 59649)))
			{
				foreach (var e in mh[TextResolver.ResolveText("", 59649)] as List<object>)
				{
					if (IDictionaryExtensions.TryGetValue<string>((Dictionary<string, object?>) e, TextResolver.ResolveText("", 59495), out var mp) && mp?.Length > 0)
					{
						res.Add(mp);
					}
				}
			}
		}
		return res;
	}

	void IAgentLogger.WriteEntry( string path, string mountPoint, bool readOnly )
	{
		if (string.IsNullOrEmpty( mountPoint ))
		{
			return;
		}


		if (mountPoint[ mountPoint.Length - 1 ] == '/')
		{
			mountPoint = mountPoint.Substring( 0, mountPoint.Length - 1 );
		}

		var startInfo = new ProcessStartInfo( TextResolver.ResolveText("", 58101) )
		{
			ArgumentList =
			{
				TextResolver.ResolveText("", 61471),
				path,
				TextResolver.ResolveText("", 62906),
				mountPoint,
				TextResolver.ResolveText("", 58129),
				TextResolver.ResolveText("", 59865),
				TextResolver.ResolveText("", 58412),
				TextResolver.ResolveText("", 57524),
				TextResolver.ResolveText("", 57737),
				TextResolver.ResolveText("", 61803)
			},
			UseShellExecute = false,
			RedirectStandardError = true,
			RedirectStandardOutput = true
		};
		if (readOnly)
		{
			startInfo.ArgumentList.Add(TextResolver.ResolveText("", 62169));
		}
		var process = Process.Start( startInfo );
		if (process is null)
		{
			throw new AgentException( TextResolver.ResolveText("", 59463) );
		}
		var error = process.StandardError.ReadToEnd();

		using (process)
		{
			process.WaitForExit();

			if (process.ExitCode != 0)
			{
				if (string.IsNullOrEmpty(error))
				{
					throw new AgentException(TextResolver.ResolveText("", 63376) + path + TextResolver.ResolveText("", 60191) + mountPoint + TextResolver.ResolveText("", 57542) + process.ExitCode);
				}
				if (error.StartsWith( TextResolver.ResolveText("", 58803) ))
				{
					error = error.Substring( 9 );
				}

				throw new AgentException( TextResolver.ResolveText("", 63376) + path + TextResolver.ResolveText("", 60191) + mountPoint + TextResolver.ResolveText("", 57542) + process.ExitCode + TextResolver.ResolveText("", 62282) + error );
			}
		}
	}

	private static void Detach( string mountPoint )
	{
		if (string.IsNullOrEmpty( mountPoint ))
		{
			return;
		}

		if (mountPoint[ mountPoint.Length - 1 ] == '/')
		{
			mountPoint = mountPoint.Substring( 0, mountPoint.Length - 1 );
		}

		var process = Process.Start(new ProcessStartInfo(TextResolver.ResolveText("", 61879))
		{
			ArgumentList =
			{
				TextResolver.ResolveText("", 57593),
				mountPoint,
				TextResolver.ResolveText("", 58888)
			},
			UseShellExecute = false,
			RedirectStandardError = true,
			RedirectStandardOutput = true
		} );

		if (process is null)
		{
			throw new AgentException( TextResolver.ResolveText("", 61475) );
		}

		var error = process.StandardError.ReadToEnd();
		using (process)
		{
			process.WaitForExit();

			if (process.ExitCode != 0)
			{
				if (string.IsNullOrEmpty(error))
				{
					throw new AgentException(TextResolver.ResolveText("", 60982) + mountPoint + TextResolver.ResolveText("", 61747) + process.ExitCode);
				}
				if (error.StartsWith( TextResolver.ResolveText("", 63394) ))
				{
					error = error.Substring( 9 );
				}

				throw new AgentException( TextResolver.ResolveText("", 60982) + mountPoint + TextResolver.ResolveText("", 61747) + process.ExitCode + TextResolver.ResolveText("", 61964) + error );
			}
		}
	}

	void IAgentLogger.WriteNotice( string path, string? mountPoint )
	{
		if (string.IsNullOrWhiteSpace( mountPoint ) || mountPoint == TextResolver.ResolveText("", 60993))
		{
			var errors = new List<Exception>();
			foreach (var m in List( path ))
			{
				try
				{
					Detach( m );
				}
				catch (Exception ex)
				{
					errors.Add( ex );
				}
			}

			if (errors.Count > 0)
			{
				var b = new StringBuilder( TextResolver.ResolveText("", 61625) );
				b.Append( path );
				b.Append( TextResolver.ResolveText("", 63507) );
				foreach (var ex in errors)
				{
					b.Append( TextResolver.ResolveText("", 58603) );
					b.Append( ex.Message );
				}
				throw new AgentException( b.ToString() );
			}
			return;
		}
		Detach( mountPoint );
	}
}
