namespace FenviVo.Transfer.Wifi
{
    public static class TransferWifiConstants
    {
        // HTTP server do DESKTOP (LAN)
        public const int DefaultLanPort = 27194;

        // Discovery UDP
        // 27195 é o padrão "novo" (menos chance de reserva/dor de cabeça no Windows).
        // 27194 fica como fallback pra compatibilidade com versões antigas do Android (ou quando 27195 estiver bloqueado NA REDE).
        public const int DefaultUdpPort = 27195;
        public const int LegacyUdpPort = 27194;

        // HTTP API paths
        public const string HealthPath = "/transfer/v1/health";
        public const string OfferPath = "/transfer/v1/offer";
        public const string ApproveSuffix = "/approve";
        public const string InboxUploadSuffix = "/inbox/upload";

        // headers usados no upload (mesmos da Core/Android)
        public const string HAuth = "X-Bralenor-Auth";
        public const string HProto = "X-Bralenor-Proto";
        public const string HName = "X-Bralenor-Name";
        public const string HCategory = "X-Bralenor-Category";
        public const string HSize = "X-Bralenor-Size";
        public const string HSha256 = "X-Bralenor-Sha256";

        public const string ProtoGcmChunk1 = "gcm-chunk-1";
    }
}
