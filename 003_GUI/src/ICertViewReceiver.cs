namespace GUI
{
    /// <summary>
    /// Receives the result of a certview run started through CertView.
    /// </summary>
    public interface ICertViewReceiver
    {
        void ParseCertViewOutput(CertView.Type type, bool successful, string output);
    }
}
