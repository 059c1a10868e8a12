// Stand-in for PriviNor.Persistence.PersistenceUtility of the CFX Manager assemblies: reads and
// writes the persisted objects (plate setups, protocols, data files, calibrations, plate reads)
// in a plain XML format of the stand-in's own (the data contract of the object), not the
// vendor's file container. An experiment read from a file keeps that file's full path in its
// header.
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using PriviNor.Common.Xml;
using PriviNor.PCR.Data;
using PriviNor.PCR.Data.ExperimentalDataNS;
using PriviNor.PCR.UserControls.Analysis;
using PriviNor.WinCE.Persistence;

namespace PriviNor.Persistence
{
    public static class PersistenceUtility
    {
        public enum PersistenceVersion { Unknown, EDO2 }

        public const string ProtocolFileExtension = "prcl";
        public const string PlateSetupFileExtension = "pltd";
        public const string MJProtocolFileExtension = "mjprcl";
        public const string MJPlateSetupFileExtension = "mjpltd";
        public const string EDOFileExtension = "opd";
        public const string EDO2FileExtension = "pcrd";
        public const string MJTADFileExtension = "tad";
        public const string MyiQEDOFileExtension = "odm";

        private static readonly Type[] s_KnownTypes = { typeof(PersistableHeader), typeof(PersistableData), typeof(AnalysisPlateControlViewSettings), typeof(AnalysisSelection) };

        /// <summary>
        /// Writes the object as XML. The flag chooses the vendor's container, which the stand-in
        /// does not use.
        /// </summary>
        public static void PersistableDataStoreWrite(object data, string path, bool flag, Type type)
        {
            using (XmlWriter writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true }))
            {
                new DataContractSerializer(type, s_KnownTypes).WriteObject(writer, data);
            }
        }

        public static object PersistableDataStoreRead(string path, Type type)
        {
            object data;
            using (FileStream stream = File.OpenRead(path))
            {
                data = new DataContractSerializer(type, s_KnownTypes).ReadObject(stream);
            }
            ExperimentalData edo = data as ExperimentalData;
            if (edo != null && edo.Header != null)
            {
                edo.Header.FullyQualifiedName = Path.GetFullPath(path);
            }
            return data;
        }

        public static IPersistableHeader CreateStaticPersistableHeader(string checksum, string fullyQualifiedName, string version, string tag)
        {
            return new PersistableHeader { Checksum = checksum, FullyQualifiedName = fullyQualifiedName, Version = version, Tag = tag };
        }

        public static string GetEDOVersion(PersistenceVersion version)
        {
            return version.ToString();
        }

        public static string GetEDOTag()
        {
            return "ExperimentalData2";
        }

        public static string GetProtocolTag()
        {
            return "Protocol2";
        }
    }
}
