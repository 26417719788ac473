/*
 * Stores application settings in a user.config file in the process's working directory, acting as
 * a settings provider. The first GetPropertyValues call loads the setting elements of that file
 * into an in-memory dictionary keyed by name, and later reads and writes go through that
 * dictionary. GetPropertyValues turns the stored strings back into typed values, either with a
 * type converter or with XmlSerializer. SetPropertyValues puts changed user-scoped values into the
 * dictionary and rewrites the whole file from it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Alledor
{
    internal class CurrentDirectoryProvider : SettingsProvider
    {
        /// <summary>
        /// Fixed once in the constructor, so a later change of the current directory does not move
        /// the file that is read and written.
        /// </summary>
        private readonly FileInfo userConfig;

        /// <summary>
        /// Null until the first GetPropertyValues call; after that it holds the loaded entries plus
        /// everything saved since, and the file is not read again.
        /// </summary>
        private Dictionary<string, Setting> settingsDictionary;

        /// <summary>
        /// One stored entry: value is the text exactly as it sits in the file, and serializeAs is
        /// the format named there.
        /// </summary>
        [DebuggerDisplay("{name}:{value}")]
        private struct Setting
        {
            public string name;
            public string value;
            public SettingsSerializeAs serializeAs;
        }

        /// <summary>
        /// アプリケーション名
        /// </summary>
        public override string ApplicationName
        {
            get
            {
                // Derived from the assembly that holds Program rather than from a stored field,
                // and the setter below drops what it is given.
                return typeof(Program).Assembly.GetName().Name;
            }

            set
            {
            }
        }

        public CurrentDirectoryProvider()
        {
            this.userConfig = new FileInfo(Path.Combine(Environment.CurrentDirectory, "user.config"));
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            // Registers the provider under the assembly name instead of the name passed in.
            base.Initialize(this.ApplicationName, config);
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            // Loaded lazily on the first read, so creating the provider touches no file.
            if (this.settingsDictionary == null)
            {
                this.settingsDictionary = LoadSettingValues(this.userConfig);
            }

            // 返却用のコレクション
            SettingsPropertyValueCollection values = new SettingsPropertyValueCollection();

            foreach (SettingsProperty property in collection)
            {
                // プロパティの値を格納するアイテム
                SettingsPropertyValue value = new SettingsPropertyValue(property);
                object setting;

                // A name missing from the file falls back to the property's declared default.
                if (this.settingsDictionary.ContainsKey(property.Name))
                {
                    setting = this.settingsDictionary[property.Name].value;
                }
                else
                {
                    setting = property.DefaultValue;
                }

                // The raw text is kept as SerializedValue, while the typed value is set below from
                // the same text.
                value.SerializedValue = setting;

                // XML から復元できるようにデシリアライズしておく
                if (setting != null)
                {
                    string serialized = setting.ToString();

                    // The format comes from the property definition, not from the serializeAs
                    // attribute stored in the file. For example, an int property whose entry holds
                    // "42" is turned into 42 by the int type converter.
                    switch (property.SerializeAs)
                    {
                        case SettingsSerializeAs.String:
                            value.PropertyValue = TypeDescriptor.GetConverter(property.PropertyType).ConvertFromString(serialized);

                            break;
                        // The stored text must be a complete XML fragment that XmlSerializer can
                        // read as the property's type.
                        case SettingsSerializeAs.Xml:
                            using (StringReader stringReader = new StringReader(serialized))
                            using (XmlReader xmlReader = XmlReader.Create(stringReader))
                            {
                                XmlSerializer xmlSerializer = new XmlSerializer(property.PropertyType);
                                value.PropertyValue = xmlSerializer.Deserialize(xmlReader);
                            }

                            break;
                        // Binary and provider-specific formats are not handled, and they end the
                        // whole read with an exception.
                        default:
                            throw new NotImplementedException(string.Format("unexpected scheme: {0}", property.SerializeAs));
                    }
                }

                // 未変更にしておかないと、どこ変わった変わった言われて延々保存に行くことになる…かも
                value.IsDirty = false;

                values.Add(value);
            }

            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            // The whole dictionary is written afterwards, so entries loaded from the file but
            // absent from this collection are kept in the file.
            foreach (SettingsPropertyValue value in collection)
            {
                // Only changed user-scoped values are stored, and application-scoped or unchanged
                // ones are left as they were. A null serialized value is kept as null and later
                // written out as empty text.
                if (value.IsDirty && value.Property.Attributes.Contains(typeof(UserScopedSettingAttribute)))
                {
                    // ローカルユーザーに保存するアイテム
                    Setting setting = new Setting()
                    {
                        name = value.Name,
                        value = value.SerializedValue?.ToString(),
                        serializeAs = value.Property.SerializeAs
                    };

                    // 格納
                    this.settingsDictionary[value.Name] = setting;
                }
            }

            // ファイルの保存
            SaveSettingValues(this.userConfig.FullName, this.settingsDictionary);
        }

        /// <summary>
        /// XML ファイルから設定を読み込む。
        /// </summary>
        /// <param name="file">読み込む XML ファイル</param>
        /// <returns>設定の内容</returns>
        private static Dictionary<string, Setting> LoadSettingValues(FileInfo file)
        {
            // Stays empty when the file does not exist, so every property then gets its default
            // value.
            Dictionary<string, Setting> dictionary = new Dictionary<string, Setting>();

            if (file.Exists)
            {
                using (StreamReader textReader = file.OpenText())
                using (XmlReader xmlReader = XmlReader.Create(textReader))
                {
                    // This matches a setting element at any depth, whatever section it sits in. The
                    // reader may already stand on the next one, when no whitespace lies between.
                    while ((xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "setting") || xmlReader.ReadToFollowing("setting"))
                    {
                        // Both attributes must be read before ReadElementContentAsString, which
                        // moves the reader past the element.
                        string name = xmlReader.GetAttribute("name");
                        string serializeAs = xmlReader.GetAttribute("serializeAs");
                        string value = xmlReader.ReadElementContentAsString();

                        // 空っぽのキーはいれない
                        if (string.IsNullOrEmpty(name))
                        {
                            // The element has already been consumed, so the loop simply goes on
                            // with the next one.
                            continue;
                        }

                        // A missing or unknown serializeAs attribute leaves the format as String.
                        Setting setting = new Setting()
                        {
                            name = name,
                            value = value,
                            serializeAs = SettingsSerializeAs.String,
                        };

                        // 列挙型で変換できるものは設定
                        if (Enum.TryParse(serializeAs, out SettingsSerializeAs tmp))
                        {
                            setting.serializeAs = tmp;
                        }

                        // 最初のものだけ登録する
                        if (!dictionary.ContainsKey(setting.name))
                        {
                            dictionary.Add(setting.name, setting);
                        }
                    }
                }
            }

            return dictionary;
        }

        /// <summary>
        /// 設定を XML ファイルに保存する。
        /// </summary>
        /// <param name="path">保存する XML ファイル</param>
        /// <param name="dictionary">保存する設定</param>
        private static void SaveSettingValues(string path, IReadOnlyDictionary<string, Setting> dictionary)
        {
            XmlWriterSettings settings = new XmlWriterSettings()
            {
                Indent = true,
            };

            // XmlWriter.Create replaces any existing file at the path with the new content.
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                writer.WriteStartElement("configuration");
                {
                    writer.WriteStartElement("userSettings");
                    {
                        // The section is named after the full type name of the Settings class. The
                        // loader finds setting elements at any depth, so this name is not checked
                        // on reading.
                        writer.WriteStartElement(typeof(Alledor.Properties.Settings).FullName);
                        {
                            foreach (Setting setting in dictionary.Values)
                            {
                                writer.WriteStartElement("setting");
                                writer.WriteAttributeString("name", setting.name);
                                writer.WriteAttributeString("serializeAs", setting.serializeAs.ToString());

                                // 空のデータを再現するため何がくるかわからない
                                // null を挿入しても空の要素になるわけではないので
                                // 絶対に空じゃない文字列にしておく
                                writer.WriteString(setting.value ?? string.Empty);

                                writer.WriteEndElement();
                            }
                        }
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }
    }
}
