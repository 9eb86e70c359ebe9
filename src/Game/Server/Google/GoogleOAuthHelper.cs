/*
 * Obtains and caches an OAuth access token for a service account. It signs a JWT assertion with an
 * RSA key loaded from a Unity resource and posts it to the token endpoint. Callers go through
 * GetAuthToken, which returns the cached token while it has more than five minutes left and
 * otherwise queues the callback and starts at most one request. RequestOAuthToken runs
 * GetOAuthRequest as a coroutine on the GameEvents service. Its completion stores the token and
 * expiry, then invokes and clears every queued callback, passing null if all attempts failed.
 */
using Boomlagoon.JSON;
using Princess.Game.Events;
using Princess.Game.Server.Google;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using UnityEngine;

namespace Princess.Game.Server.Google
{
    public class GoogleOAuthHelper
    {
        private const string API_ENDPOINT = "https://www.googleapis.com/oauth2/v3/token";
        /// <summary>
        /// Upper bound in seconds for a requested token lifetime; GetOAuthRequest clamps any
        /// requested value into the range 0 to 3600.
        /// </summary>
        private const int MAX_EXPIRATION = 3600;

        private string serviceAccountEmail;
        private string keyFilePath;
        private string scope;

        /// <summary>
        /// Last token received; it is null after a failed request, which makes GetAuthToken request
        /// again.
        /// </summary>
        private AuthResponse currentToken;
        /// <summary>
        /// Unix time in seconds at which currentToken lapses, computed as receipt time plus
        /// expires_in; 0 after a failed request.
        /// </summary>
        private long currentTokenExpirationTime;

        /// <summary>
        /// Callbacks waiting for the in-flight request; each is invoked once when it completes, and
        /// the list is then cleared.
        /// </summary>
        private List<Action<string>> pendingCallbacks = new List<Action<string>>();
        /// <summary>
        /// True from the start of a request until its completion callback runs, so later callers
        /// only enqueue and no second request starts.
        /// </summary>
        private bool requestQueued;


        public GoogleOAuthHelper(string serviceAccountEmail, string keyFilePath, string scope)
        {
            this.serviceAccountEmail = serviceAccountEmail;
            this.keyFilePath = keyFilePath;
            this.scope = scope;
            this.requestQueued = false;
        }


        public void GetAuthToken(Action<string> callback, int expiresInSeconds = MAX_EXPIRATION)                                                                  // Check if current token exists and is valid
        {
            if (currentToken != null)
            {
                long unixEpochTimeSecs = GetUnixEpochTimeSecs();
                // The token is reused only with more than five minutes left, e.g. one received at
                // 1000 with expires_in 3600 expires at 4600 and is reused only while now is below
                // 4300.
                long tokenExpiringDuration = unixEpochTimeSecs + 5 * 60;                // 5 mins

                if (tokenExpiringDuration < currentTokenExpirationTime && callback != null)
                {
                    callback(currentToken.access_token);
                    return;
                }
            }

            // A null callback is not queued but can still start a request, which refreshes the
            // cache.
            if (callback != null)
            {
                pendingCallbacks.Add(callback);
            }

            if (requestQueued)
            {
                return;
            }

            Log.Info("OAuth requesting new token");
            this.RequestOAuthToken(expiresInSeconds);
        }


        public void TestRequestOAuthToken(string testToken, int expiresInSeconds)
        {
            currentToken = new AuthResponse
            {
                access_token = testToken,
                expires_in = expiresInSeconds,
            };
            // Expiry is derived the same way as for a real response, so GetAuthToken treats this
            // token identically.
            currentTokenExpirationTime = GetUnixEpochTimeSecs() + currentToken.expires_in;

            for (int i = 0; i < pendingCallbacks.Count; i++)
            {
                if (pendingCallbacks[i] != null)
                {
                    pendingCallbacks[i](testToken);
                }
            }
            // requestQueued is left unchanged here.
            pendingCallbacks.Clear();
        }


        public virtual void RequestOAuthToken(int expiresInSeconds)
        {
            // With no GameEvents there is nothing to run the coroutine on; queued callbacks stay
            // pending and requestQueued stays false, so a later call starts a new request.
            if (Service.Get<GameEvents>() == null) {
                Log.Warning("Trying to request token when GameEvents is null. Are we shutting down the game?");
                return;
            }
            // Set before the coroutine starts, so calls made while it runs only add to
            // pendingCallbacks.
            requestQueued = true;
            Service.Get<GameEvents>().StartCoroutine(
                GetOAuthRequest(
                    (response) =>
                    {
                        requestQueued = false;
                        currentToken = response;
                        // A null response zeroes the expiry, so the next GetAuthToken call
                        // requests again.
                        currentTokenExpirationTime = currentToken != null ? GetUnixEpochTimeSecs() + currentToken.expires_in : 0;

                        // Every waiter gets the same access token, or null on failure.
                        for (int i = 0; i < pendingCallbacks.Count; i++)
                        {
                            if (pendingCallbacks[i] != null)
                            {
                                pendingCallbacks[i](response != null ? response.access_token : null);
                            }
                        }
                        pendingCallbacks.Clear();
                    },
                    expiresInSeconds, null
                )
            );
        }


        private IEnumerator GetOAuthRequest(Action<AuthResponse> callback, int expiresInSeconds = 3600, Dictionary<string, string> aHeaders = null)
        {
            // For example, 7200 becomes 3600 and -5 becomes 0; the result sets the assertion's exp
            // claim.
            expiresInSeconds = Mathf.Clamp(expiresInSeconds, 0, MAX_EXPIRATION);

            byte[] serviceAccountPrivate = null;
            // The key file is a TextAsset under Resources/Certificates; its raw bytes hold a
            // password-protected certificate carrying the private key.
            TextAsset asset = Resources.Load("Certificates/" + keyFilePath) as TextAsset;
            serviceAccountPrivate = asset.bytes;

            string header = "{\"alg\":\"RS256\",\"typ\":\"JWT\"}";

            long assertionTime = GetUnixEpochTimeSecs();
            string claimSet = string.Format(
                "{{\"iss\":\"{0}\",\"scope\":\"{1}\",\"aud\":\"{2}\",\"iat\":{3},\"exp\":{4}}}",
                serviceAccountEmail,
                scope,
                API_ENDPOINT,
                assertionTime,
                assertionTime + expiresInSeconds);

            // Base64 header and claim set joined by a dot; this exact text is what gets signed
            // below.
            string headerClaim = Base64Encode(header) + "." + Base64Encode(claimSet);

            X509Certificate2 cert = new X509Certificate2(serviceAccountPrivate, "notasecret", X509KeyStorageFlags.Exportable);
            RSACryptoServiceProvider rsa = cert.PrivateKey as RSACryptoServiceProvider;

            byte[] toSign = Encoding.UTF8.GetBytes(headerClaim);
            // RS256 signature: SHA-256 hash signed with the certificate's RSA private key,
            // Base64-encoded and appended as the third JWT segment.
            byte[] sgntr = rsa.SignData(toSign, "SHA256");
            string sgn = Convert.ToBase64String(sgntr);
            string jwt = headerClaim + "." + sgn;

            WWWForm form = new WWWForm();
            form.AddField("grant_type", "assertion");
            form.AddField("assertion_type", "http://oauth.net/grant_type/jwt/1.0/bearer");
            form.AddField("assertion", jwt);

            if (aHeaders == null)
            {
                aHeaders = new Dictionary<string, string>();
            }

            string lastError = string.Empty;

            aHeaders.Add("Content-Type", "application/x-www-form-urlencoded");

            // Retry up to 3 times if we get a failed request.
            for (int i = 0; i < 3; i++)
            {
                using (WWW www = new WWW(API_ENDPOINT, form.data, aHeaders))
                {
                    yield return www;
                    if (string.IsNullOrEmpty(www.error))
                    {
                        //*NOTE* WWW is reporting some errors including Unexpected/Unsafe status char and related                                
                        //http://answers.unity3d.com/questions/707227/httpresponseheadersunexpectedunsafe-status-char.html
                        //Using the .bytes member works how we'd expect and behave

                        byte[] tokenResult = www.bytes;
                        string tokenResponseString = System.Text.Encoding.UTF8.GetString(tokenResult);

                        // A response lacking access_token throws, and that exception or a parse
                        // failure is logged before the loop moves to the next attempt; a null
                        // parse result also retries, but logs nothing.
                        try
                        {
                            JSONObject responseJson = JSONObject.Parse(tokenResponseString);
                            if (responseJson != null)
                            {
                                AuthResponse parsedResponse = new AuthResponse();
                                parsedResponse.FromJson(responseJson);

                                if ((parsedResponse == null) || (parsedResponse.access_token == null))
                                {
                                    throw new InvalidOperationException("Invalid response when getting OAuth token");
                                }

                                if (callback != null)
                                {
                                    callback(parsedResponse);
                                }

                                // Ends the coroutine on the first valid token, skipping the
                                // remaining attempts and the failure path below.
                                yield break;
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error(e.Message);
                        }
                    }
                    else
                    {
                        // Only transport errors update lastError, so the final warning reports the
                        // last transport error, not a parse failure.
                        lastError = www.error;
                        Log.Warning("Error getting OAuth token: {0}, fail count {1}", www.error, i + 1);
                    }
                }
            }

            // Reached only after three attempts without a valid token; the null result makes the
            // completion callback clear the cached token.
            Log.Warning("ALL RETRY ATTEMPTS FAILED: Error getting OAuth token: {0}, fail count {1}", lastError, 3);
            callback(null);
        }


        private static long GetUnixEpochTimeSecs()
        {
            DateTime utcTime = DateTime.UtcNow;
            DateTime utcTime01011970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Whole seconds since the Unix epoch; the cast drops the fractional part.
            return (long)(utcTime - utcTime01011970).TotalSeconds;
        }

        /// <summary>
        /// Standard Base64 of the UTF-8 bytes; null input returns null.
        /// </summary>
        private static string Base64Encode(string inputString)
        {
            if (inputString == null)
            {
                return null;
            }
            var toEncode = Encoding.UTF8.GetBytes(inputString);
            return Convert.ToBase64String(toEncode);
        }
    }
}
