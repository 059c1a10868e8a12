// Stand-in for the MiniOpticon file readers of the CFX Manager assemblies
// (PriviNor.Persisters.OMV31). The stand-in has no MiniOpticon: these only compile.
using System;
using PriviNor.Common;
using PriviNor.PCR.Data;
using PriviNor.PCR.Data.ExperimentalData2;
using PriviNor.PCR.Data.PlateSetups;

namespace PriviNor.Persisters.OMV31
{
    public class MJProtocolOMFileSystemV31
    {
        public MJProtocol LoadFile(string path) { throw new NotSupportedException(ProtocolStepMapper.c_MiniOpticonNotSupported); }
    }

    public class MJPlateSetupOMFileSystemV31
    {
        public MJPlateSetup LoadFile(string path) { throw new NotSupportedException(ProtocolStepMapper.c_MiniOpticonNotSupported); }
    }

    public class CalibrationDataOMFileSystemV31
    {
        public Results ReadFile(string path, CalibrationData calibrationData) { throw new NotSupportedException(ProtocolStepMapper.c_MiniOpticonNotSupported); }
    }

    public class MJPlateReadOMFileSystemV31
    {
        public bool ReadFile(string fullPath, string fileName, ref PlateRead plateRead, ref string errorMsg) { throw new NotSupportedException(ProtocolStepMapper.c_MiniOpticonNotSupported); }
    }

    public class MJPTCStatOMFileSystemV31
    {
        public PlateThermalCyclerStatusVector LoadFile(string path) { throw new NotSupportedException(ProtocolStepMapper.c_MiniOpticonNotSupported); }
    }
}
