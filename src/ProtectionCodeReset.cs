/// <summary>What the user is told when an operation done with a recovery code has issued a new protection code.</summary>
public static class ProtectionCodeReset
{
    public const string RestartMessage = "İşlem tamamlandı ve yeni koruma kodu oluşturuldu. Yeni kodu güvenli bir yere kaydedin ve programı yeniden başlatın.";
}
