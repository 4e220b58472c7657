namespace Sync
{
    //keys of the user's Sync.config; NoFileorKey is the answer when the file or the key is not there
    public enum ConfigurationKey
    {
        SPassword,
        EncryptionKey,
        EncodedPassword,
        EncodedEncryptionKey,
        Password,
        PasswordforProxy,
        UserIdforProxy,
        Enc_type,
        UProfile_Desktop,
        NoFileorKey
    }
}
