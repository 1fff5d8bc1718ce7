using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using TallyConnector.Core.Cloud;
using TallyConnector.Core.Store;

namespace TallyConnector.Core
{
    /// <summary>Thrown when a call needs the user signed in; the message is shown as is.</summary>
    public sealed class AccountException : Exception
    {
        public AccountException(string message) : base(message) { }
    }

    public sealed class AccountView
    {
        public string Who { get; set; }
        public string Phone { get; set; }
    }

    /// <summary>The Cashflow OS account this PC is signed in to; its token is saved in account.json.</summary>
    public sealed class Account
    {
        private sealed class Saved
        {
            public string Token { get; set; }
            public string Who { get; set; }
            public string Phone { get; set; }
            public bool NeedsSignIn { get; set; }
        }

        private readonly Engine _engine;
        private readonly string _path;
        private Saved _saved;

        internal Account(Engine engine)
        {
            _engine = engine;
            _path = Path.Combine(engine.Home, "account.json");
            _saved = Files.Read<Saved>(_path) ?? new Saved();
        }

        public bool SignedIn => _saved.Token != null && !_saved.NeedsSignIn;
        /// <summary>The server answered 401 to the token; cleared by the next sign-in.</summary>
        public bool NeedsSignIn => _saved.NeedsSignIn;
        public AccountView View() => new AccountView { Who = _saved.Who, Phone = _saved.Phone };
        /// <summary>The user's companies from the last successful fetch, else null.</summary>
        public List<Tenant> CachedCompanies { get; private set; }

        public async Task<List<Tenant>> LinkableCompaniesAsync(bool force = false)
        {
            if (!force && CachedCompanies != null) return CachedCompanies;
            var tenants = await CallAsync(token => _engine.Cloud.Api.TenantsAsync(token));
            CachedCompanies = tenants;
            _engine.Changed();
            return tenants;
        }

        // Links keep their own keys and keep syncing.
        public async Task SignOutAsync()
        {
            var token = _saved.Token;
            Set(new Saved());
            if (token == null) return;
            try { await _engine.Cloud.Api.SignOutAsync(token); }
            catch (ApiException) { }   // the token is forgotten here either way
            _engine.Note("info", "Signed out of Cashflow OS.");
        }

        internal void SignIn(string token, string who, string phone)
        {
            Set(new Saved { Token = token, Who = who, Phone = phone });
            _engine.Note("ok", "Signed in to Cashflow OS as " + who + ".");
        }

        /// <summary>Runs a call that needs the token; a 401 means this PC must sign in again.</summary>
        internal async Task<T> CallAsync<T>(Func<string, Task<T>> call)
        {
            if (!SignedIn)
                throw new AccountException(NeedsSignIn ? "Cashflow OS asked this PC to sign in again."
                                                       : "Sign in to Cashflow OS first.");
            try { return await call(_saved.Token); }
            catch (ApiException e) when (e.Status == 401)
            {
                _saved.NeedsSignIn = true;
                Files.Write(_path, _saved);
                _engine.Note("warn", "Cashflow OS asked this PC to sign in again.");
                throw new AccountException("Cashflow OS asked this PC to sign in again.");
            }
        }

        private void Set(Saved saved)
        {
            _saved = saved;
            CachedCompanies = null;   // a new account has its own list
            Files.Write(_path, saved);
            _engine.Changed();
        }
    }
}
