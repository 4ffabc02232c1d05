/*
 * Reads one instance's application configuration XML and keeps its DB port and data folder, along
 * with the names and Operation the caller passes in. When a VVAULTUser is passed, it also writes
 * that config's user ID and password into the user. Everything happens in the constructor, and the
 * properties have private setters, so the values are fixed once it returns.
 */
using System;
using System.IO;

namespace DBUpgrader
{
    /// <summary>
    /// VVAULT7インスタンスのアプリケーション構成ファイルから読み込んだDBの情報
    /// </summary>
    public class FeatureInfo
    {
        public string DBPort { get; private set; }

        public string DataPath { get; private set; }

        public string DBName { get; private set; }

        public string DBServiceName { get; private set; }

        public Operation Operation { get; private set; }

        /// <summary>
        /// 設定ファイルを読み込む。userを渡した場合は、そのユーザー名とパスワードも設定する
        /// </summary>
        /// <exception cref="ArgumentException">ルート要素が異なる</exception>
        public FeatureInfo(string installPath, string exeConfig, string dataName, string dbName, string dbServiceName, string rootElement, Operation op, VVAULTUser user)
        {
            // The three values passed in are stored before the file is loaded, so they are set
            // even on an object whose construction later fails.
            DBName = dbName;
            DBServiceName = dbServiceName;
            Operation = op;

            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.Load(Path.Combine(installPath, exeConfig));
            // The root element name is compared case-sensitively. A file with any other root is
            // refused before any of its values are read.
            if (!xmlDoc.DocumentElement.Name.Equals(rootElement))
            {
                throw new ArgumentException("このファイルはアプリケーション設定ファイルではありません。");
            }

            System.Xml.XmlNode conStrNode = xmlDoc.SelectSingleNode("/" + rootElement + "/connectionStrings");
            // The connection string is taken as the element's whole inner text and cut at each
            // ';'. An empty piece after a trailing ';' gives the key "" and falls to the default
            // case.
            foreach (var conStrItem in conStrNode.InnerText.Split(';'))
            {
                // Only the first '=' splits, so "Password=vv=7pass" yields the password
                // "vv=7pass".
                string[] kvpair = conStrItem.Split('=', 2);
                // Keys are trimmed and lowercased, so "Port", " PORT " and "port" all match; any
                // other key is ignored.
                switch (kvpair[0].Trim().ToLower())
                {
                    case "port":
                        DBPort = kvpair[1].Trim();
                        break;
                    case "user id":
                        if (user != null)
                        {
                            user.UserName = kvpair[1].Trim();
                        }
                        break;
                    case "password":
                        if (user != null)
                        {
                            user.UserPass = kvpair[1].Trim();
                        }
                        break;
                    default:
                        break;
                }
            }

            System.Xml.XmlNode dataRootPathNode = xmlDoc.SelectSingleNode("/" + rootElement + "/DB_DATA_ROOT_PATH");
            // DataPath is the DB_DATA_ROOT_PATH text joined with the given data folder name.
            DataPath = Path.Combine(dataRootPathNode.InnerText, dataName);
        }
    }
}
