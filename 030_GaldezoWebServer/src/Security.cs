/*
 * Builds Content-Security-Policy script sources for HTML resources. HtmlContext(byte[]) scans the
 * markup for script elements. It hashes each inline script that has no type into a 'sha256-…'
 * token and records a "nonce" key when any external script is found. CreateTemplateInstance copies
 * those tokens into a new context and adds a fresh random nonce per key, and GetTemplateInput
 * hands those nonces to template rendering. Handler is the signature of the optional per-request
 * check used by the content handler.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Galdezo.Common;

namespace Galdezo.WebServer {
public static class RequestSecurity {
private static readonly HashSet<byte> whitespaceChars = new HashSet<byte> {
(byte) ' ', (byte) '\t', (byte) '\r', (byte) '\n'
};

public class Context {}

public class HtmlContext : Context {
/// <summary>
/// Keys map to null in a parsed context and to Base64 nonce strings in a template instance.
/// </summary>
private readonly IDictionary<string, object> nonces = new Dictionary<string, object>();

private string cspScriptSources;
public string CspScriptSources {
get =>
	cspScriptSources;

private set =>
	cspScriptSources = value;
}

public HtmlContext() {
}

public HtmlContext(byte[] data) {
	System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

	using(System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create()) {
		// TryParseElement advances i past each parsed element through ref; the bound keeps data[i
		// + 1] in range.
		for(int i = 0; i < data.Length - 3; i++) {
			if(data[i] == '<') {
				if(data[i + 1] != '/') {
					var element = HtmlParser.TryParseElement(data, ref i);

					if(i >= data.Length)
						break;

					if(element != null && string.Equals(element.Name, "script") && !element.IsEmpty) {
						string source;

						// An external script adds only the "nonce" marker and contributes no hash.
						if(element.Attributes.TryGetValue("src", out source) && !string.IsNullOrWhiteSpace(source)) {
							if(!nonces.ContainsKey("nonce")) {
							nonces["nonce"] = null;
						}
						} else {
							string type;

							// Only scripts with a missing or blank type are hashed. Carriage
							// returns are removed first, so the content "x=1;\r\n" is hashed as
							// "x=1;\n".
							if(!element.Attributes.TryGetValue("type", out type) || string.IsNullOrWhiteSpace(type)) {
								int contentStart, contentLength;

								if(HtmlParser.TryFindElementContent(data, ref i, element, out contentStart, out contentLength)) {
									byte[] contentData = new byte[contentLength];

									int p = 0;

									for(int j = 0; j < contentLength; j++) {
										if(data[contentStart + j] != '\r') {
											contentData[p++] = data[contentStart + j];
										}
									}

									stringBuilder.Append("'sha256-");
									stringBuilder.Append(Convert.ToBase64String(sha256.ComputeHash(contentData, 0, p)));
									stringBuilder.Append('\'');
								}
							}
						}
					}
				}
			}
		}
	}

	// CspScriptSources stays null when no inline script was hashed.
	if(stringBuilder.Length > 0) {
		CspScriptSources = stringBuilder.ToString();
	}
}

/// <summary>
/// Without nonce keys, the shared instance is returned as is. Otherwise each key gets 16 fresh
/// random bytes (24 Base64 characters), which are appended as 'nonce-…' after the copied hash list.
/// </summary>
public HtmlContext CreateTemplateInstance() {
	if(nonces.Count == 0)
		return this;

	HtmlContext templateInstance = new HtmlContext();

	var cspScriptSources = new System.Text.StringBuilder(CspScriptSources);

	using(var randomNumberGenerator = System.Security.Cryptography.RandomNumberGenerator.Create()) {
		byte[] randomBytes = new byte[16];

		foreach(string key in nonces.Keys) {
			randomNumberGenerator.GetBytes(randomBytes);

			string nonceBase64 = Convert.ToBase64String(randomBytes);

			templateInstance.nonces.Add(key, nonceBase64);

			cspScriptSources.Append(" 'nonce-");
			cspScriptSources.Append(nonceBase64);
			cspScriptSources.Append('\'');
		}
	}

	templateInstance.CspScriptSources = cspScriptSources.ToString();

	return templateInstance;
}

/// <summary>
/// Passes this context's nonces to Merge together with the caller's input; for a shared parsed
/// context the nonce values are null.
/// </summary>
public IDictionary<string, object> GetTemplateInput(IDictionary<string, object> templateInput) {
	return templateInput.Merge(nonces);
}
}

/// <summary>
/// Returning false rejects the request, and status then holds the code to send.
/// </summary>
public delegate bool Handler(HttpContext httpContext, MimeType mimeType, Context securityContext, out HttpStatusCode status);
}
}
