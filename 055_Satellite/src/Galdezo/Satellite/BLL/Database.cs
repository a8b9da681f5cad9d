/*
 * Serves as the process-wide entry point to the application's data: it exposes shared instances of
 * the REST model, zone, content, setting and user collections, plus a JSON contract. Initialize
 * opens the underlying database, then loads the stored system record, or creates it with a new RSA
 * private key. From that record it sets ID, SigningKeys and a Tokens instance built on those keys.
 * ID, Tokens and SigningKeys stay empty until Initialize has run, so token creation and
 * verification depend on calling it first.
 */
using System;
using Cfg = Galdezo.Satellite.Config;
using Dal = Galdezo.Satellite.DAL;
using Rest = Galdezo.Rest;
using Jx = Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Rest.Model;
using Galdezo.Json;
using Galdezo.Satellite.Config;
using Galdezo.Satellite.DAL;
using Galdezo.Cache;

namespace Galdezo.Satellite.BLL {
  public static class Database {
    #region Members

    private static Guid id;
    private static Tokens tokens;
    /// <summary>
    /// RSA key pair loaded from the stored system record; it signs and verifies every token issued
    /// through Tokens.
    /// </summary>
    private static RsaKeyHolder system;

    #endregion
    #region SetGet

    public static Guid ID {
      get {
        return id;
      }

      private set {
        id = value;
      }
    }

    public static RestModel Model {
      get {
        return model;
      }
    }

    public static Zones Zones {
      get {
        return zones;
      }
    }

    public static Contents Contents {
      get {
        return contents;
      }
    }

    public static Settings Settings {
      get {
        return settings;
      }
    }

    public static Users Users {
      get {
        return users;
      }
    }

    public static Tokens Tokens {
      get {
        return tokens;
      }
      private set {
        tokens = value;
      }
    }

    internal static RsaKeyHolder SigningKeys {
      get {
        return system;
      }
      private set {
        system = value;
      }
    }

    public static JsonObjectContract Contract {
      get {
        return contract;
      }
    }

   #endregion
    #region Singletons

    private static readonly RestModel model = new RestModel();
    private static readonly Zones zones = new Zones();
    private static readonly Contents contents = new Contents();
    private static readonly Settings settings = new Settings(null, SettingPlacement.System);
    private static readonly Users users = new Users();

    /// <summary>
    /// Serialization settings shared through Contract: constructors are always called, dictionaries
    /// are written as arrays, enums as strings, and names use strict camel case.
    /// </summary>
    private static readonly JsonObjectContract contract = new JsonObjectContract {
      CallConstructor = CallConstructor.Always,
      DictionaryFormat = DictionaryFormat.Array,
      EnumFormat = EnumFormat.String,
      NameConversion = JsonNameConverter.StrictCamelBack
    };

    #endregion
    #region Methods

    public static void Initialize() {
      string db = Configuration.Database.Path;
      bool z = Configuration.Database.Compress;

      // The loop body runs once; break leaves after the first pass.
      do {
        Dal::Database.Initialize(db, z);
        Dal::System key = Dal::Systems.Get(CacheBehavior.Default, CacheAccess.Default);

        // A missing record or a record without a secret gets a freshly generated key, which is
        // persisted so later starts reuse the same key and system ID.
        if (key == null || key.Secret == null) {
          key = new Dal::System { Secret = new RsaKeyHolder().PrivateKeyBlob };
          Dal::Systems.Add(key);
        }

        ID = key.ID;
        // Tokens takes the key holder built here, so tokens signed before a restart verify
        // afterwards only because the same stored secret is reloaded.
        SigningKeys = new RsaKeyHolder(key.Secret);
        Tokens = new Tokens(SigningKeys);

        break;
      } while (false);
    }

    public static void TruncateJournal() {
      Dal::Database.TruncateJournal();
    }

    #endregion
  }
}
