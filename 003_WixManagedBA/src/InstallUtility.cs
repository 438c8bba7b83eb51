/*
 * Handles a per-user identification token and the download settings. An email is placed in a JSON
 * payload and signed as an HS256 JWT with a key taken from the embedded resources; the same key
 * verifies a token and reads the email back. The download settings come from an embedded base64
 * JSON resource; the folder entry is formatted from the model's version, and the result is cached
 * in a static field. WriteUserSpecificFiles stores the token in a ".identification" file and
 * remembers that path in _idFile. DeleteUserSpecificFiles removes only that remembered path, so it
 * affects nothing unless a write succeeded earlier in the same process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jose;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Wix.ManagedBA
{
    public class InstallUtility
    {
        /// <summary>
        /// Stays null until a load succeeds, so a failed load is retried on the next call.
        /// </summary>
        private static Dictionary<string, string> _downloadConfiguration = null;
        /// <summary>
        /// Set only after a non-empty token is produced, and not cleared after deletion.
        /// </summary>
        private static string _idFile;

        public static string EncodeIdentificationToken(string email)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(email)) return null;

                // create unsecured JWT
                var tokenData = string.Format("{{\"iss\": \"fenvalio.com\", \"email\": \"{0}\"}}", email);

                // create signed JWT
                var keyBytes = Convert.FromBase64String(Properties.Resources.KeySign);
                // The payload string is signed as it stands; the returned token is compact
                // header.payload.signature text.
                var token = JWT.Encode(tokenData, keyBytes, JwsAlgorithm.HS256);

                return token;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Id token encode exception:");
            }

            return null;
        }

        public static string DecodeEmaiFromIdentificationToken(string idToken)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(idToken)) return null;

                // decode & verify signed JWT
                var keyBytes = Convert.FromBase64String(Properties.Resources.KeySign);
                // Decoding checks the signature against the same key; a tampered or foreign token
                // throws and the catch returns null.
                var jsonToken = JWT.Decode(idToken, keyBytes);
                var json = JsonConvert.DeserializeObject<JObject>(jsonToken);

                // A payload without "email" makes the indexer return null, and ToString then
                // throws, so the method returns null.
                return json["email"].ToString();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Decode email from id token exception:");
            }

            return null;
        }

        public static Dictionary<string,string> GetDownloadConfiguration()
        {
            if (_downloadConfiguration != null) return _downloadConfiguration;

            try
            {
                Logger.InfoFormat("Use default download configuration.");

                var conf = Encoding.UTF8.GetString(Convert.FromBase64String(Properties.Resources.DefaultConfiguration));
                var json = JsonConvert.DeserializeObject<JObject>(conf);
                var s3FolderPattern = json["s3FolderPattern"].ToString();
                var s3Folder = string.Format(s3FolderPattern, CustomBA.Model.Version.Major, CustomBA.Model.Version.Minor, CustomBA.Model.Version.Build, CustomBA.Model.Version.Revision);

                _downloadConfiguration = new Dictionary<string, string>
                {
                    {"accessKey", json["accessKey"].ToString()},
                    {"secretKey", json["secretKey"].ToString()},
                    {"bucket", json["bucket"].ToString()},
                    {"s3Folder", s3Folder },
                    {"region", json["region"].ToString()},
                };

                return _downloadConfiguration;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to get download configuration:");
            }

            return null;
        }

        public static void WriteUserSpecificFiles(string installerFolder, string email, EnvironmentType environmentType)
        {
            Logger.InfoFormat("Write user specific files in folder - {0}", installerFolder);

            // An empty email, or an encoding failure, yields null, so no file is written and
            // _idFile keeps its earlier value.
            var idToken = EncodeIdentificationToken(email);            
            
            try
            {
                // cache identification token 
                if (!string.IsNullOrWhiteSpace(idToken)) {
                    // A null installerFolder makes Path.Combine throw, and the catch below logs
                    // it. An empty one gives a relative ".identification" in the current
                    // directory.
                    _idFile = System.IO.Path.Combine(installerFolder, ".identification");
                    Logger.InfoFormat("Write user specific file - {0}", _idFile);

                    if (!string.IsNullOrWhiteSpace(installerFolder) && !System.IO.Directory.Exists(installerFolder))
                        System.IO.Directory.CreateDirectory(installerFolder);

                    System.IO.File.WriteAllText(_idFile, idToken);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to write user specific files:");
            }            
        }

        public static void DeleteUserSpecificFiles(string installerFolder)
        {
            try
            {
                // remove cached identification token
                if (!string.IsNullOrWhiteSpace(_idFile))
                {
                    Logger.InfoFormat("Delete user specific file - {0}", _idFile);
                    // File.Delete does not throw when the file is already gone, so calling this
                    // twice is harmless.
                    System.IO.File.Delete(_idFile);
                }                
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to delete user specific files:");
            }
        }        
    }
}
