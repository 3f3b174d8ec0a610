// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure): where and how a node saves its data.
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;

namespace PrisaDex.MLInfrastructure
{
    /// <summary>
    /// The data saving settings of a node; "DataWriter" is also the script object that saves.
    /// </summary>
    [DataContract(Namespace = "")]
    public class DataWriter : IEquatable<DataWriter>
    {
        /// <summary>The folder data is saved under unless the user picks another.</summary>
        public static readonly string DefaultDataFolderRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Data");

        /// <summary>Saves data to files, with the default folder and options.</summary>
        public DataWriter()
        {
            SaveExternalData = true;
            BaseFileName = string.Empty;
            DataFolderRoot = DefaultDataFolderRoot;
            SaveStrategy = SaveStrategies.OneFilePerMeasurement;
        }

        /// <summary>How measurements are split into files.</summary>
        public enum SaveStrategies
        {
            /// <summary>Each measurement gets its own file.</summary>
            OneFilePerMeasurement
        }

        /// <summary>Whether data is saved to files.</summary>
        [DataMember]
        public bool SaveExternalData { get; set; }

        /// <summary>Start of the file names.</summary>
        [DataMember]
        public string BaseFileName { get; set; }

        /// <summary>Folder the files are saved under.</summary>
        [DataMember]
        public string DataFolderRoot { get; set; }

        /// <summary>Whether <see cref="DataFolderRoot"/> is the default folder.</summary>
        public bool IsDefaultDataFolderRoot => DataFolderRoot == DefaultDataFolderRoot;

        /// <summary>How measurements are split into files.</summary>
        [DataMember]
        public SaveStrategies SaveStrategy { get; set; }

        /// <summary>What is saved; indexes <see cref="SaveOptions"/>.</summary>
        [DataMember]
        public DataSaveList.DataSaveOption SelectedSaveOption { get; set; }

        /// <summary>Captions of the save options, shown to the user.</summary>
        public string[] SaveOptions { get; set; }

        /// <summary>
        /// Saves <paramref name="contents"/> as a text file in <see cref="DataFolderRoot"/>, named
        /// from <see cref="BaseFileName"/>, <paramref name="name"/> and
        /// <paramref name="uniqueModifier"/> with the extension <paramref name="extension"/>, and
        /// returns the file's path.
        /// </summary>
        public string Save(string name, string contents, string extension, string uniqueModifier)
        {
            var fileName = string.Join(" ", new[] { BaseFileName, name, uniqueModifier }.Where(part => !string.IsNullOrEmpty(part)));
            var path = Path.Combine(DataFolderRoot, $"{fileName}.{extension}");
            Directory.CreateDirectory(DataFolderRoot);
            File.WriteAllText(path, contents);
            return path;
        }

        /// <summary>A separate writer with the same settings.</summary>
        public DataWriter Copy()
        {
            return new DataWriter
            {
                SaveExternalData = SaveExternalData,
                BaseFileName = BaseFileName,
                DataFolderRoot = DataFolderRoot,
                SaveStrategy = SaveStrategy,
                SelectedSaveOption = SelectedSaveOption,
                SaveOptions = SaveOptions
            };
        }

        /// <summary>Writers are equal when they save the same way.</summary>
        public bool Equals(DataWriter other)
        {
            return other != null &&
                   SaveExternalData == other.SaveExternalData &&
                   BaseFileName == other.BaseFileName &&
                   DataFolderRoot == other.DataFolderRoot &&
                   SaveStrategy == other.SaveStrategy &&
                   SelectedSaveOption == other.SelectedSaveOption;
        }

        /// <inheritdoc />
        public override bool Equals(object obj) => Equals(obj as DataWriter);

        /// <inheritdoc />
        public override int GetHashCode() => (BaseFileName ?? string.Empty).GetHashCode() ^ SelectedSaveOption.GetHashCode();
    }
}
