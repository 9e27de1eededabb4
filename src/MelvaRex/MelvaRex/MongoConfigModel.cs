/*
 * Holds what a data access layer is built from; ConnectionType defaults to SCRAM unless the caller
 * sets another value.
 */
using MelvaRex.Enums;

namespace MelvaRex
{
    public class MongoConfigModel
    {
        public string ConnectionString { get; set; }
        public string DbName { get; set; }
        public string CertificatePath { get; set; }
        public string CertificatePassphrase { get; set; }
        public ConnectionType ConnectionType { get; set; } = ConnectionType.SCRAM;
    }
}
