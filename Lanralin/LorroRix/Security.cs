/*
 * Validates and stores session tokens for one service instance, tracking each token by a key and
 * by a CRC-32 hash of its string. The constructor fixes the server identity, the allowed dealers
 * and services, and the redirection map. ChallengeToken is the main entry point: it turns a
 * presented string (a full token or a numeric hash) into a key, returns the stored current or
 * previous token when it matches, and otherwise parses, validates and stores the new token through
 * ReplaceToken. TokensByKey and TokensByHash are shared state guarded by TokenSync, and each key
 * keeps at most two generations. Request addresses come from GetRequestIp, which is the WCF
 * endpoint unless one is injected, and feed the IP and local-client checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace LorroRix
{
	/// <summary>
	/// Supplies the caller's address as a string; a null result counts as not local in IsLocalIp.
	/// </summary>
	public delegate string GetClientIp();

	#region Exchanging Individual Tokens
	public partial class Security
	{
		public readonly string ServerId;
		public readonly string ServiceType;
		/// <summary>
		/// Null means no dealer restriction, and IsValid then skips the dealer check entirely.
		/// </summary>
		public HashSet<string> Dealers;
		public HashSet<string> Services;
		/// <summary>
		/// Maps the comma-joined pair of names read from the redirection option to the only IPv4
		/// address allowed to present tokens carrying that pair as their redirect part.
		/// </summary>
		public Lanralin.Collections.DSi<string> RedirectMap;
		public SecurityCallbacks Client;
		/// <summary>
		/// Keyed by the token key; each value holds the current token and the one it replaced.
		/// </summary>
		readonly Dictionary<string, TokenInfo> TokensByKey;
		/// <summary>
		/// Maps a token's CRC-32 hash to its string without the redirect part, so a client can
		/// present only the number; anonymous tokens all get hash 0.
		/// </summary>
		readonly Dictionary<UInt32, string> TokensByHash;
		public GetClientIp GetRequestIp;
		/// <summary>
		/// Guards both dictionaries; Monitor locks are reentrant, so ReplaceToken can call
		/// ReplacePrevToken while already holding it.
		/// </summary>
		readonly object TokenSync = new object();

		// ---------------------------------------------------------------------
		public Security(string serviceType, string serverId, string dealers, string services, string tokenDateFormat = "o;yyyy-MM-dd HH:mm:ss", string secret = null, string redirectMap = null, bool secured = true, bool backwardCompability = false, string backwardDateFormat = "dd/MM/yyyy HH:mm:ss.ff", bool ignoreCheckIp = false, GetClientIp fGetClientIp = null)
		{
			Log.Info("<secure> initializing");
			Options = new Config()
			{
				TokenDateFormat = tokenDateFormat,
				BackwardCompability = backwardCompability,
				BackwardDateFormat = backwardDateFormat,
				Secured = secured,
				Secret = secret,
				IgnoreCheckIp = ignoreCheckIp,
				Redirections = redirectMap,
			};
			TokensByKey = new Dictionary<string, TokenInfo>();
			TokensByHash = new Dictionary<UInt32, string>();
			Log.Info("<secure> server id = {0} service type = {1}", serverId, serviceType);
			// serverId may be null, which disables the service check in IsValid, while serviceType
			// must not be null; both are lowercased before being matched against token services
			// and permissions.
			ServerId = serverId?.ToLower();
			ServiceType = serviceType.ToLower();
			Services = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

			// An injected lookup lets callers outside a WCF call supply the request address.
			GetRequestIp = fGetClientIp ?? GetClientIp;

			if (dealers != null)
			{
				Dealers = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
				Log.Info("<secure> dealers = {0}", dealers);
				// Example: " a, b,,A" yields {a, b}, because blanks are dropped and the set
				// ignores case, so "A" duplicates "a".
				foreach (var dealer in dealers.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct())
					Dealers.Add(dealer);
			}
			else
			{
				Log.Info("<secure> no dealers");
				Dealers = null;
			}

			Log.Info("<secure> services = {0}", services);
			// Unlike dealers, services is split without a null check, so it must be supplied.
			foreach (var service in services.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct())
				Services.Add(service);

			RedirectMap = new Lanralin.Collections.DSi<string>();
			// Entries are separated by semicolons; entries that are blank after TrimEnd are
			// skipped.
			foreach (var redirect in (Options.Redirections ?? "").Split(';'))
			{
				var st = redirect.TrimEnd();
				if (st == "")
					continue;
				var m = Lanralin.rx.M(st, @"^(\w+)\s*,\s*(\w+)\s+(.+?)(;.+)?$");
				if (!m)
					throw new Lanralin.E("bad redirection structure.  e.g: core1:127.0.0.1,toren1:127.0.0.1");
				var d1 = Lanralin.rx.D1; // device of source from
				var d2 = Lanralin.rx.D2; // device of destination to
				var addr = Lanralin.rx.D3; // address of destination
				var key = d1 + "," + d2;
				// Only a dotted four-number form passes, so hostnames and IPv6 are rejected; the
				// numbers themselves are not range-checked.
				m = Lanralin.rx.M(addr, @"^\d+\.\d+\.\d+\.\d+$");
				if (!m)
					throw new Lanralin.E("bad redirection map. address with bad format not in xxx.xxx.xxx.xxx");

				// A repeated pair is an error rather than an override.
				if (RedirectMap.ContainsKey(key))
					throw new Lanralin.E("redirect with duplicate server id");
				RedirectMap.Add(key, addr);
				Log.Info("<secure> add redirect {0} from {1}", key, addr);
			}
			Log.Info("<secure> initialized");
		}

		/// <summary>
		/// Returns null when the token is acceptable, otherwise a short reason. Checks run in
		/// order: expiry, then request IP. VER0 tokens stop there. For tokens that are neither
		/// intranet nor anonymous, the dealer list is checked next. When such a token also has no
		/// redirect part and the requester is not local, it must name this ServerId or ServiceType
		/// in its services.
		/// </summary>
		public string IsValid(Token token)
		{
			if (token.Expired)
				return "expired";

			if (!CheckTokenIp(token, out string error))
				return error;

			var FromOutside = !token.IsIntranet && !token.IsAnonymous;

			// server don't care about this part
			if (token.IsVER0)
				return null;

			if (FromOutside && Dealers != null && !Dealers.Contains(token.DealerId))
				return "unkown dealer";

			// if the token has redirections (just one or two), we done with this
			// process, and we can ingore the current service and dealer
			if (FromOutside && token.RedirectPart == "")
			{
				// prevent non authorized service; local clients are not checked here
				if (IsLocalClient(GetRequestIp) == false)
				{
					// A null ServerId skips this check.
					if (ServerId != null && !token.ServiceExists(ServerId) && !token.ServiceExists(ServiceType))
					{
						return string.Format("server id {0} and service type {1} not found in token services", ServerId, ServiceType);
					}
				}
			}

			if (token.IsVER0)
				throw new Lanralin.E("oops..");
			return null;
		}

		/// <summary>
		/// Looks userId up directly as a TokensByKey key.
		/// </summary>
		public bool UserHasToken(string userId)
		{
			lock (TokenSync)
				return TokensByKey.ContainsKey(userId);
		}

		private bool CheckTokenIp(Token token, out string error)
		{
			error = null;

			if (Options.IgnoreCheckIp)
				return true;

			if (token.IsAnonymous && IsLocalClient(GetRequestIp) == false)
			{
				error = "anonymous client not from local";
				return false;
			}

			if (token.IsIntranet)
				return true;

			if (token == null)
			{
				error = "null token";
				return false;
			}

			var myip = GetRequestIp();
			// multi-tenant with redirections - ignore my IP
			if (token.RedirectPart != "")
			{
				var key = token.GetAsKey();
				// The redirect part must equal a pair declared in the constructor's map; a token
				// naming an unknown pair is refused.
				if (!RedirectMap.ContainsKey(token.RedirectPart))
				{
					Lanralin.Logger.WriteError("<secure>  {0} redirection not exists", key);
					error = $"no redirection definition found for {token.RedirectPart}";
					return false;
				}
				var fixmyip = RedirectMap[token.RedirectPart];
				if (IsLocalIp(fixmyip) && IsLocalIp(myip))
					return true;
				if (myip != fixmyip)
				{
					Lanralin.Logger.WriteError("<secure>  {0} redirection mismatch ip:{1}<>from:{2}", key, myip, fixmyip);
					error = $"redirection mismatch ip {myip} vs {fixmyip}";
					return false;
				}
				return true;
			}


			if (IsLocalIp(token.Ip) && IsLocalIp(myip))
				return true;

			// non multi-tenant or single redirect
			// ignore the middle part
			if (myip != token.Ip)
			{
				Lanralin.Logger.WriteError("<secure> {0} bad request ip  {1}<>{2}", token.Id, myip, token.Ip);
				error = $"bad request ip: my {myip} vs token {token.Ip}";
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns the parsed token only if it also passes IsValid; on any failure it returns null
		/// with error set.
		/// </summary>
		private Token ParseToken(string s, out string error)
		{
			if (s.M(@"^(.+)@@@(.+)$"))
				s = Lanralin.rx.D1;
			var tok = Token.Parse(s, Options, out error);

			if (error != null)
				return null;

			if (tok == null)
			{
				error = "fail parse. null token";
				return null;
			}

			// ? rare: if we ask the local server, we have no else, so root=anonymous
			if (tok.UserId == "" && IsLocalClient(GetRequestIp))
				tok.IsAnonymous = true;

			// Validation runs after the anonymous flag is set, so a local request with an empty
			// user id is judged as anonymous.
			error = IsValid(tok);
			if (error != null)
				return null;

			return tok;

		}//
		/// <summary>
		/// Returns each key's current token, not the previous ones, copied under the lock so the
		/// caller can use the list freely.
		/// </summary>
		public List<Token> GetAlltokens()
		{
			var a = new List<Token>();
			lock (TokenSync)
				foreach (var i in TokensByKey.Values)
					a.Add(i.Token);
			return a;
		}
		/// <summary>
		/// Returns the stored current token without validating it; null with no error means the key
		/// is not stored.
		/// </summary>
		public Token GetToken(string tokenstr, out string error)
		{
			error = null;
			var key = GetTokenKey(tokenstr, out error);
			if (key == null || error != null)
				return null;

			lock (TokenSync)
				if (TokensByKey.TryGetValue(key, out var found))
					return found.Token;

			return null;
		}

		// ---------------------------------------------------------------------
		// if token has no invalidation characters, we can use it as a dictionary key
		// but xml serializer isn't allowed: > < & ' 's' and in many cases we don't want
		// also binary token as string..
		private string GetTokenKey(string tokenstr, out string error)
		{
			// The redirection prefix is split off, and a remainder made only of digits is treated
			// as a CRC-32 hash and swapped for the stored token string. The id is then parsed and
			// the prefix re-attached as "prefix@key". Lookups only hit when this form equals what
			// GetAsKey produced at storing time.
			var tlocal = tokenstr;
			if (Token.ParseRedirection(tlocal, out var redirectpart, out var localtokenstr))
				tlocal = localtokenstr;

			error = null;
			// translate from hash to token
			if (tlocal.M(@"^(\d+)$"))
			{
				// A digit run beyond the UInt32 range makes Parse throw OverflowException instead
				// of reporting an unknown session.
				var d = UInt32.Parse(Lanralin.rx.D1);
				string hastol;
				lock (TokenSync)
				{
					// A hash dropped by RemoveToken or ReplacePrevToken reports "unknown session".
					if (!TokensByHash.TryGetValue(d, out hastol) || hastol == null)
					{
						error = "unknown session";
						return null;
					}
				}
				tlocal = hastol;
			}

			var key = Token.ParseId(tlocal, Options, out error);
			if (key == null || error != null)
				return null;
			if (redirectpart != null)
				return redirectpart + "@" + key;
			return key;
		}//

		// ---------------------------------------------------------------------
		public bool Exists(Token token)
		{
			// Only checks expiry; it does not consult the stored tokens.
			return token != null && !token.Expired;

		}
		/// <summary>
		/// check if the token string matches the stored token,
		/// either by its hash or by comparing the parsed token
		/// </summary>
		private bool SameToken(Token oldtoken, string tokenstr)
		{
			if (oldtoken == null)
				return false;
			// Cheap path for a client that sends the numeric hash instead of the token, e.g. a
			// stored hash 305419896 matches the string "305419896".
			if (oldtoken.hash.ToString() == tokenstr)
				return true;
			// The full path parses the string and runs IsValid, so a string that fails validation
			// never counts as the same token.
			var newToken = ParseToken(tokenstr, out var error);
			if (error != null || newToken == null)
				return false;

			return oldtoken.Equals(newToken);
		}
		/// <summary>
		/// Returns a usable token or null with error set. A string matching the stored current or
		/// previous token returns that token after expiry, anonymous-locality and IP checks.
		/// Otherwise the string is parsed as a new token and stored, replacing the current one of
		/// the same key if any.
		/// </summary>
		public Token ChallengeToken(string tokenstr, out string error)
		{
			if (tokenstr == null)
			{
				error = "empty token";
				return null;
			}
			if (tokenstr == null)
			{
				error = "internal error";
				return null;
			}
			var key = GetTokenKey(tokenstr, out error);
			if (key == null || error != null)
				return null;

			TokenInfo oldTokenInfo;
			lock (TokenSync)
				if (TokensByKey.TryGetValue(key, out oldTokenInfo) == false)
					oldTokenInfo = null;

			Token oldtoken = null;

			if (oldTokenInfo != null)
			{

				// method 1: compare token strings, because the second is raw and unverifed it may come without expiration
				oldtoken = GetSameToken(oldTokenInfo, tokenstr);

				if (oldtoken != null)
				{
					if (oldtoken.Expired)
					{
						error = "expired";
						return null;
					}

					if (oldtoken.IsAnonymous && IsLocalClient(GetRequestIp) == false)
					{
						error = "anonymous token not from local";
						return null;
					}
					// ignore the middle part
					if (CheckTokenIp(oldtoken, out error) == false)
						return null;

					return oldtoken;
				}

				// WE ARE NOT THREAD SAFE
				// method 2: using old token string to validate new login
				oldtoken = oldTokenInfo.Token;
				if (oldtoken != null)
				{
					Log.Info("<secure> ChallengeToken() - got a replacement token {0} (stripped={1}). old={2}. old hash={3}", Token.GetForLog(tokenstr), Token.GetForLog(oldtoken.NoRedirectPart.ToString()), Token.GetForLog(oldtoken.ToString()), Token.GetForLog(oldtoken.hash.ToString()));
				}
				else
					Log.Info("<secure> ChallengeToken() - got a replacement token {0}. no old token? ({1}) ({2}", Token.GetForLog(tokenstr), oldTokenInfo.Token != null ? Token.GetForLog(oldTokenInfo.Token.ToString()) : "null", oldTokenInfo.Prevtoken != null ? Token.GetForLog(oldTokenInfo.Prevtoken.ToString()) : "null");
			}

			// Reached with oldtoken null when the key was not stored, or with the current stored
			// token when the string matched neither generation; ReplaceToken then shifts that
			// token to Prevtoken.
			var newtoken = ParseToken(tokenstr, out error);
			if (error != null)
			{
				var publicToken = newtoken != null ? newtoken.Id : "unknown:" + tokenstr;
				Log.Error("<secure> {0} token parsed failed. reason = {1}", Token.GetForLog(publicToken), error);
				return null;
			}

			return ReplaceToken(oldtoken, newtoken, out error);
		}


		/// <summary>
		/// Prefers the current token over the previous one when both would match.
		/// </summary>
		private Token GetSameToken(TokenInfo ti, string tokenstr)
		{
			if (ti == null)
				return null;
			if (ti.Token != null && SameToken(ti.Token, tokenstr))
				return ti.Token;
			if (ti.Prevtoken != null && SameToken(ti.Prevtoken, tokenstr))
				return ti.Prevtoken;
			return null;
		}

		/// <summary>
		/// Drops the token's hash and key entries, then notifies Client while still holding
		/// TokenSync, so the callback runs under the lock.
		/// </summary>
		public void RemoveToken(Token token)
		{
			if (token == null)
			{
				Log.Error("<secure> oops... remove session with null token");
				return;
			}

			var hash = token.hash;
			lock (TokenSync)
			{
				if (TokensByHash.ContainsKey(hash))
					TokensByHash.Remove(hash);

				var key = token.GetAsKey();
				if (TokensByKey.ContainsKey(key))
					TokensByKey.Remove(key);
				Client?.OnRemoveSession(token);

				Log.Info("<secure> remove hash {0}, with token: {1}", Token.GetForLog(hash.ToString()), token != null ? Token.GetForLog(key) : "unknown");
			}

		}

		/// <summary>
		/// Snapshots under the lock and removes outside it, since RemoveToken locks again for each
		/// token and calls the client. A token goes once it is more than 30 seconds past ExpiresAt:
		/// one expiring at 12:00:00 is removed on the first pass after 12:00:30.
		/// </summary>
		public void RemoveOldTokens()
		{
			int removed = 0;
			List<TokenInfo> snapshot;
			lock (TokenSync)
				snapshot = new List<TokenInfo>(TokensByKey.Values);
			foreach (var ti in snapshot)
				if (ti.Token.ExpiresAt.AddSeconds(30) < DateTime.Now)
				{
					removed++;
					RemoveToken(ti.Token);
				}

			if (removed > 0)
				Log.Info("<secure> clear {0} tokens", removed);
		}//

		// ----------------------------------------------------------------------

		// I don't want asynchrouns token changes, because this mechanism assumes we change token only when
		// the old is expired, but with async calls we might get change of token for different contexts (e.g. redirect it chagned)
		private Token ReplaceToken(Token oldtoken, Token newtoken, out string error)
		{
			error = null;
			lock (TokenSync)
			{
				if (TokensByKey.TryGetValue(newtoken.GetAsKey(), out var foundToken) && foundToken != null && foundToken.Token != null && foundToken.Token.Equals(newtoken))
				{
					Log.Warning("<secure> ReplaceToken: another thread replaced same token?! {0}", Token.GetForLog(newtoken.ToString()));
					if (newtoken.IsAnonymous == false && foundToken.Token.hash != CalcTokenHash(newtoken.ToString()))
					{
						Log.Error("<secure> bad token hash!");
						error = "unexepcted error";
						return null;
					}
					return newtoken;
				}


				if (oldtoken != null)
					ReplacePrevToken(oldtoken);

				// Anonymous tokens all get hash 0 rather than a CRC.
				if (newtoken.IsAnonymous)
					newtoken.hash = 0;
				else
					newtoken.hash = CalcTokenHash(newtoken.ToString());

				var key = newtoken.GetAsKey();
				if (!TokensByKey.ContainsKey(key))
					TokensByKey[key] = new TokenInfo();
				TokensByKey[key].Token = newtoken;
				// The hash maps to the string without its redirect part; GetTokenKey re-attaches
				// the prefix taken from the presented string.
				TokensByHash[newtoken.hash] = newtoken.NoRedirectPart;
			}

			var when = newtoken.RedirectPart != "" ? (newtoken.RedirectPart + "->" + newtoken.Id) : newtoken.Id;
			Log.Info("<secure> {0}@{1} {3} token. expire at {2:yyyy-MM-dd HH:mm:ss}", Token.GetForLog(when), Token.GetForLog(newtoken.hash.ToString()), newtoken.ExpiresAt, oldtoken != null ? "replace" : "add");
			return newtoken;
		}

		/// <summary>
		/// Drops the hash entry of the existing previous token, then makes the current token the
		/// previous one, and ReplaceToken then sets the new current token. The current token's hash
		/// entry is kept, so both old and new hash strings resolve until the next rotation. The
		/// previous token stays alive for at least 10 more seconds: one that expired at 11:59:50
		/// and is rotated at 12:00:00 now expires at 12:00:10.
		/// </summary>
		private void ReplacePrevToken(Token prevtoken)
		{
			lock (TokenSync)
			{

				if (TokensByKey.TryGetValue(prevtoken.GetAsKey(), out var ti) == false)
				{
					Log.Error("<secure> ReplacePrevToken() - cant find token id {0}", Token.GetForLog(prevtoken.GetAsKey()));
					return;
				}

				// remove hash of token
				var delThisHash = false;
				uint hashToDel = 0;
				// Scans by value, because the map is keyed by hash and the previous token's hash
				// is not looked up directly.
				foreach (var h in TokensByHash.Keys)
				{
					var values = TokensByHash[h];
					if (ti.Prevtoken !=null && values == ti.Prevtoken.NoRedirectPart)
					{
						hashToDel = h;
						delThisHash = true;
						break;
					}
				}
				if (delThisHash)
					TokensByHash.Remove(hashToDel);
				// put prev token
				ti.Prevtoken = ti.Token;

				// extend the prevtoken life
				if (ti.Prevtoken.ExpiresAt < DateTime.Now.AddSeconds(10))
					ti.Prevtoken.ExpiresAt = DateTime.Now.AddSeconds(10);

				Log.Info("<secure> Replaced Prev Token: found={0} hash={1} prev token will expire @{2}", delThisHash, Token.GetForLog(hashToDel.ToString()), ti.Prevtoken.ExpiresAt);
			}
		}
		#region Tokens Permission

		// ---------------------------------------------------------------------
		public ServicePerms GetTokenPerms(Token token)
		{
			// Looks for permissions under ServerId first, then ServiceType, and returns null when
			// the token has none for this server.
			if (token == null)
				return null;

			var perms = token.ServicesPerms;
			if (perms == null)
				return null; // Token no perms for any service

			if (perms.TryGetValue(ServerId, out var srvidperms))
				return srvidperms;
			if (perms.TryGetValue(ServiceType, out var srvtpperms))
				return srvtpperms;
			return null;
		}

		// ---------------------------------------------------------------------
		public int GetTokenPermission(Token token, string perm)
		{
			// -1 marks a token with no permissions for this server.
			var perms = GetTokenPerms(token);
			if (perms == null)
				return -1; // Token no perms for any service

			return perms.GetPermission(perm);
		}//

		// ---------------------------------------------------------------------
		public string GetTokenPermsString(Token token)
		{
			var perms = GetTokenPerms(token);
			if (perms == null)
				return ""; // Token no perms for any service

			return perms.PermsString;
		}//

		// ---------------------------------------------------------------------
		public string GetTokenPermissions(Token token)
		{

			var perms = GetTokenPerms(token);
			if (perms == null)
				return ""; // Token no perms for any service

			// Reads the token's permissions under the service name carried by the matched entry.
			return token.GetServicePermissions(perms.ServiceName);
		}//

		#endregion

		// ---------------------------------------------------------------------
		/// in order to check the token integrity, compare the token itself, we store
		/// a crc32 of the token-string, to be able quickly compare tokens
		/// create a table for CRC ONCE, if will be used a lot.
		static uint[] m_Crc32Table = null;
		/// <summary>
		/// Standard reflected CRC-32: the table is built on the first call, the start value is all
		/// ones and the result is inverted. Only the low byte of each UTF-16 character enters the
		/// sum, so for ASCII text it equals the usual CRC-32 of the bytes; e.g. "123456789" gives
		/// 0xCBF43926.
		/// </summary>
		public static uint CalcTokenHash(string token)
		{
			uint crc;

			if (m_Crc32Table == null)
			{
				m_Crc32Table = new uint[256];
				for (uint i = 0; i < m_Crc32Table.Length; ++i)
				{
					uint tableEntry = i;
					for (int j = 0; j < 8; ++j)
						tableEntry = ((tableEntry & 1) == 1) ? (0xEDB88320 ^ (tableEntry >> 1))
														  : (tableEntry >> 1);
					m_Crc32Table[i] = tableEntry;
				}
			}

			crc = 0xFFFFFFFF;
			for (int i = 0; i < token.Length; ++i)
				crc = ((crc)>> 8) ^ m_Crc32Table[((int)crc ^ token[i]) & 0xFF];
			return ~crc;
		}//

		#region Client Request Compatibility
		public string RedirectTokenString(Token token)
		{
			// Yields "server,software@token"; with a null ServerId the result starts with a comma.
			return (ServerId ?? "") + "," + token.Software + "@" + token.ToString();
		}//

		/// <summary>
		/// Reads the remote address of the current WCF request and returns null outside a WCF
		/// operation. Any failure while reading, including a missing endpoint property, is rethrown
		/// with the reason in its message.
		/// </summary>
		public static string GetClientIp()
		{
			try
			{
				var ctx = OperationContext.Current;
				if (ctx == null)
					return null;
				return (ctx.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty).Address;
			}
			catch (Exception ex)
			{
				throw new Lanralin.E("Cannot get client address: " + ex.Message);
			}
		}//

		public const string LocalIp = "127.0.0.1";
		#endregion

		#region Get Local IP
		// NOTE: doing dns lookup is too heavy, so we will cache it on startup
		// is dynamic change of ip network address is a requirement, we can change to async
		public static List<string> localIpList = GetLocalIPList();
		/// <summary>
		/// Runs once during type initialization and keeps only this host's IPv4 addresses, so later
		/// address changes are not seen.
		/// </summary>
		private static List<string> GetLocalIPList()
		{
			var host = Dns.GetHostEntry(Dns.GetHostName());
			var list = new List<string>();
			foreach (var ip in host.AddressList)
				if (ip.AddressFamily == AddressFamily.InterNetwork)
					list.Add(ip.ToString());
			return list;
		}

		/// <summary>
		/// Without a delegate it falls back to the WCF lookup, whose null result outside a call
		/// counts as not local.
		/// </summary>
		public static bool IsLocalClient(GetClientIp f=null) { return IsLocalIp(f != null ? f() : GetClientIp()); }
		public static bool IsLocalIp(string ip)
		{
			if (ip == "local")
				return true;
			if (ip == "::1" || ip == LocalIp)
				return true;
			if (localIpList.Contains(ip))
				return true;
			return false;

		}
		#endregion
	}
	#endregion


	#region Exchanging Block of Tokens over the Net
	public partial class Security
	{
		public Config Options;
		/// <summary>
		/// Holds the constructor's token options for Token.Parse and Token.ParseId.
		/// </summary>
		public class Config
		{
			public string TokenDateFormat = "o;yyyy-MM-dd HH:mm:ss";
			public string Secret;
			public string Redirections;
			public bool Secured;
			public bool BackwardCompability;
			public string BackwardDateFormat;
			public bool IgnoreCheckIp;
		}
	}
	#endregion

}
