/*
 * Wraps a bearer token supplied by the caller as an Azure.Core TokenCredential, so any client that
 * asks it for a token gets that same string back, whatever scopes it requests.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;

namespace QopsProxy.Services
{
    public class BearerTokenCredential : TokenCredential
    {
        private readonly string _token;

        public BearerTokenCredential(string header)
        {
            // A leading "Bearer " is stripped case-insensitively: "bearer abc" gives "abc", and
            // "abc" is kept whole. The header must not be null.
            _token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring("Bearer ".Length) : header;
        }

        public override AccessToken GetToken(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            // The expiry is MaxValue, so a caller that caches tokens never sees this one as
            // expired.
            return new AccessToken(_token, DateTimeOffset.MaxValue);
        }

        public override ValueTask<AccessToken> GetTokenAsync(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            return new ValueTask<AccessToken>(GetToken(requestContext, cancellationToken));
        }
    }
}
