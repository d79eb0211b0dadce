/*
 * Persists the app's settings as JSON in conf.txt inside the folder returned by App.CreateFolder.
 * Id, Password and CryptPass are never serialized directly. SaveSaveData encrypts them with AES
 * into EString, String and CString, using a key and IV derived from a constant passphrase and salt
 * through PBKDF2. OpenSaveData reverses this after restoring defaults for fields the file lacks.
 * Any failure while reading returns a fresh instance with constructor defaults, and failures while
 * writing are ignored.
 */
using System;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.Serialization;

namespace BelmeTia
{
    /// <summary>
    /// Under [DataContract], only members marked [DataMember] reach the JSON; the other properties
    /// live only in memory.
    /// </summary>
    [DataContract]
    class SaveData
    {
        //デフォルト値（ここから）
        [DataMember]
        public string DrarovikStyleExePath { get; set; }
        [DataMember]
        public bool FetchDat { get; set; }
        /// <summary>
        /// Nullable, so a file written without this field deserializes as null, which OpenSaveData
        /// turns into true; FetchShitaraba and ProxyPort work the same way.
        /// </summary>
        [DataMember]
        public bool? FetchMachi { get; set; }
        [DataMember]
        public bool? FetchShitaraba { get; set; }
        [DataMember]
        public bool UseCrypt { get; set; }
        [DataMember]
        public int CryptLevelIndex { get; set; }
        [DataMember]
        public bool KumaDisabled { get; set; }

        [DataMember]
        public bool ProxyEnabled { get; set; }
        [DataMember]
        public string ProxyHost { get; set; }
        [DataMember]
        public int? ProxyPort { get; set; }
        //デフォルト値（ここまで）

        //暗号化するデータ
        public string Id { get; set; }
        /// <summary>
        /// These credential properties carry no [DataMember]; they travel encrypted as EString
        /// (Id), String (Password) and CString (CryptPass).
        /// </summary>
        public string CryptPass { get; set; }
        public string Password { get; set; }

        [DataMember]
        public bool SyncPosts { get; set; }
        [DataMember]
        public bool AddFavToTab { get; set; }

        /// <summary>
        /// Base64 AES ciphertext of Password, set by SaveSaveData; it is an empty string when
        /// Password was null.
        /// </summary>
        [DataMember]
        public string String { get; set; }
        [DataMember]
        public string EString { get; set; }
        [DataMember]
        public string CString { get; set; }
        [DataMember]
        public string ClientId { get; set; }
        [DataMember]
        public string TabStruct { get; set; }
        [DataMember]
        public string FavStruct { get; set; }

        /// <summary>
        /// Serialized under the JSON key sync_number rather than the property name; a new instance
        /// starts it at "0".
        /// </summary>
        [DataMember(Name="sync_number")]
        public string SyncNumber { get; set; }

        /// <summary>
        /// The passphrase given to GenerateKeyFromPassword on every encrypt and decrypt, so a file
        /// can only be read back with the same constant.
        /// </summary>
        private const string PASS = "PLACEHOLDER_CONFIG_PASSWORD";
        /// <summary>
        /// Defaults for a first run; OpenSaveData also returns a fresh instance whenever reading or
        /// decrypting fails.
        /// </summary>
        public SaveData()
        {
            SyncNumber = "0";
            UseCrypt = false;
            KumaDisabled = false;
            Password = "";
            CryptPass = "";
            SyncPosts = false;
            FetchDat = true;
            FetchMachi = true;
            FetchShitaraba = true;
            FavStruct = "default";
            TabStruct = "default";
            //通常JaneDoeで利用されるデフォルトのポート
            ProxyEnabled = false;
            ProxyHost = "localhost";
            ProxyPort = 8080;
        }

        /// <summary>
        /// フォルダ場所、利用アプリデータなどを保存する
        /// </summary>
        /// <param name="data"></param>
        public static void SaveSaveData(SaveData data)
        {
            // The ciphertext fields are filled before serializing because only they, and not the
            // plain values, are data members.
            data.EString = EncryptString(data.Id, PASS);
            data.String = EncryptString(data.Password, PASS);
            data.CString = EncryptString(data.CryptPass, PASS);
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SaveData));
            string appPath = App.CreateFolder();
            string filePath = appPath + "\\conf.txt";
            try {
                FileInfo fi = new FileInfo(filePath);
                // An existing file is truncated and rewritten in place, and a missing one is
                // created. Any IO or serialization error is swallowed, so the caller is never told
                // whether the save worked.
                using (Stream stream = fi != null && fi.Exists ? fi.Open(FileMode.Truncate, FileAccess.Write) : fi.Create())
                {
                    serializer.WriteObject(stream, data);
                }
            } catch (Exception) { }
        }

        public static SaveData OpenSaveData()
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(SaveData));

            string appPath = App.CreateFolder();
            string filePath = appPath + "\\conf.txt";
            try {
                FileInfo fi = new FileInfo(filePath);
                // When the file is missing, Create gives an empty stream, ReadObject throws on it,
                // and the catch falls through to new SaveData(), which leaves an empty conf.txt on
                // disk.
                using (Stream stream = fi != null && fi.Exists ? fi.OpenRead() : fi.Create())
                {
                    SaveData rObj = (SaveData)ser.ReadObject(stream);
                    // Deserialization does not run the constructor, so fields missing from the
                    // file come back as null or zero; these checks restore the constructor
                    // defaults for the nullable and string settings.
                    if (!rObj.FetchShitaraba.HasValue) {
                        rObj.FetchShitaraba = true;
                    }
                    if (!rObj.FetchMachi.HasValue) {
                        rObj.FetchMachi = true;
                    }
                    if (rObj.TabStruct == null) {
                        rObj.TabStruct = "default";
                    }
                    if (rObj.FavStruct == null) {
                        rObj.FavStruct = "default";
                    }
                    if (rObj.ProxyHost == null) {
                        rObj.ProxyHost = "localhost";
                    }
                    if (!rObj.ProxyPort.HasValue) {
                        rObj.ProxyPort = 8080;
                    }
                    // A missing ciphertext field decrypts to an empty string. Bad Base64 or a key
                    // mismatch throws instead, and the outer catch then drops the whole loaded
                    // object in favor of defaults.
                    rObj.Id = DecryptString(rObj.EString, PASS);
                    rObj.Password = DecryptString(rObj.String, PASS);
                    rObj.CryptPass = DecryptString(rObj.CString, PASS);
                    return rObj;
                }
            } catch (Exception) { }
            return new SaveData();
        }

        /// <summary>
        /// stringをRijndaelManaged(AES)で暗号化して、
        /// base64でエンコードして返す。
        /// </summary>
        /// <param name="sourceString"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static string EncryptString(string sourceString,
                                           string password)
        {
            // Null becomes an empty string and is not encrypted, so an unset value round-trips
            // through the file as null, then "", then "" again.
            if (sourceString == null) {
                return "";
            }
            //RijndaelManagedオブジェクトを作成
            RijndaelManaged rijndael = new RijndaelManaged();

            //パスワードから共有キーと初期化ベクタを作成
            byte[] key, iv;
            // The same password always gives the same key and IV, which lets DecryptString reverse
            // the result with nothing stored beside the ciphertext.
            GenerateKeyFromPassword(
                password, rijndael.KeySize, out key,
                rijndael.BlockSize, out iv);
            rijndael.Key = key;
            rijndael.IV = iv;

            //文字列をバイト型配列に変換する
            byte[] strBytes = Encoding.UTF8.GetBytes(sourceString);

            //対称暗号化オブジェクトの作成
            ICryptoTransform encryptor = rijndael.CreateEncryptor();
            //バイト型配列を暗号化する
            byte[] encBytes = encryptor.TransformFinalBlock(strBytes, 0, strBytes.Length);
            //閉じる
            encryptor.Dispose();

            //バイト型配列を文字列に変換して返す
            return Convert.ToBase64String(encBytes);
        }

        /// <summary>
        /// base64でエンコードされた AESで共通鍵暗号化された
        /// 文字列を復号化して返す
        /// </summary>
        /// <param name="sourceString"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static string DecryptString(string sourceString,
                                           string password)
        {
            // A null input returns an empty string, which is how a file without the field produces
            // empty credentials.
            if (sourceString == null) {
                return "";
            }
            //RijndaelManagedオブジェクトを作成
            RijndaelManaged rijndael = new RijndaelManaged();

            //パスワードから共有キーと初期化ベクタを作成
            byte[] key, iv;
            GenerateKeyFromPassword(
                password, rijndael.KeySize, out key,
                rijndael.BlockSize, out iv);
            rijndael.Key = key;
            rijndael.IV = iv;

            //文字列をバイト型配列に変換する
            byte[] sourceBytes = Convert.FromBase64String(sourceString);

            //対称暗号化オブジェクトの作成
            ICryptoTransform decryptor = rijndael.CreateDecryptor();
            //バイト型配列を復号化する
            //復号化に失敗すると例外CryptographicExceptionが発生
            byte[] strBytes = decryptor.TransformFinalBlock(
                sourceBytes, 0, sourceBytes.Length);
            //閉じる
            decryptor.Dispose();
            //バイト型配列を文字列に戻して返す
            return Encoding.UTF8.GetString(strBytes);
        }

        /// <summary>
        /// パスワードから共有キーと初期化ベクタを生成する
        /// </summary>
        /// <param name="password">基になるパスワード</param>
        /// <param name="keySize">共有キーのサイズ（ビット）</param>
        /// <param name="key">作成された共有キー</param>
        /// <param name="blockSize">初期化ベクタのサイズ（ビット）</param>
        /// <param name="iv">作成された初期化ベクタ</param>
        private static void GenerateKeyFromPassword(
            string password, int keySize, out byte[] key,
            int blockSize, out byte[] iv)
        {
            //パスワードから共有キーと初期化ベクタを作成する
            //saltを決める
            byte[] salt = Encoding.UTF8.GetBytes("PLACEHOLDER_CONFIG_SALT");
            //Rfc2898DeriveBytesオブジェクトを作成する
            Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(password, salt);
            //反復処理回数を指定する
            deriveBytes.IterationCount = 1000;

            //共有キーと初期化ベクタを生成する
            key = deriveBytes.GetBytes(keySize / 8);
            // GetBytes continues from where the previous call stopped. With RijndaelManaged's
            // default 256-bit key and 128-bit block, the key is the first 32 derived bytes and the
            // IV the next 16.
            iv = deriveBytes.GetBytes(blockSize / 8);
        }
    }
}
