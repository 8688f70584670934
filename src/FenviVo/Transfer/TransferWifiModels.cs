namespace FenviVo.Transfer
{
    // Nomes ENGLISH (intencional) para bater com o Android/Core.
    public enum TransferCategory
    {
        /// <summary>
        /// The numeric values are part of the shared format with Android and must not be
        /// renumbered.
        /// </summary>
        Documents = 0,
        Images = 1,
        Audio = 2,
        Video = 3,
        Other = 4
    }

    public static class TransferConstants
    {
        // Limites (iguais Android/Core)
        public const int DefaultPort = 27194;          // Wi-Fi direto
        public const int MaxFilesPerTransfer = 20;
        /// <summary>
        /// 200 MiB, which is 209,715,200 bytes.
        /// </summary>
        public const long MaxFileBytes = 200L * 1024 * 1024;

        // Tamanho padrão do chunk cifrado (plaintext)
        public const int ChunkSize = 262144;

        // Headers HTTP (iguais Android)
        public const string HName = "X-Bralenor-Name";
        public const string HCategory = "X-Bralenor-Category";
        public const string HSize = "X-Bralenor-Size";
        public const string HSha256 = "X-Bralenor-Sha256";
        public const string HNonce = "X-Bralenor-Nonce";
        public const string HAuth = "X-Bralenor-Auth";
        public const string HProto = "X-Bralenor-Proto";

        public const string ProtoGcmChunk1 = "gcm-chunk-1";
    }
}
