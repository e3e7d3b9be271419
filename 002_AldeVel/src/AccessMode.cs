namespace AldeVel
{
    // Values of PcAccess.Mode (None, App, Unattended) and PcAccess.Files (None = ask, Drop = allow, Screen = block), as AccessRules reads them.
    public static class AccessMode
    {
        public const int None = 0;
        public const int App = 1;
        public const int Unattended = 2;
        public const int Drop = 1;
        public const int Screen = 2;
    }
}
