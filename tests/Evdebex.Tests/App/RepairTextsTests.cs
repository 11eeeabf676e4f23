/*
 * What the Tools page says about a finished DISM or SFC run: the verdict, its explanation and the
 * code line, with a failed or cancelled run overriding whatever verdict it carries.
 */
using Evdebex.App.Localization;
using Evdebex.Core.Repair;

namespace Evdebex.Tests.App;

public sealed class RepairTextsTests
{
    /// <summary>
    /// DISM codes show as eight-digit hex, and SFC codes show as a decimal exit code. A null code
    /// gives no line. SfcVerifyOnly has its own explanation key. The Failed and Cancelled states
    /// replace whatever verdict the status carries.
    /// </summary>
    [Theory]
    [InlineData(RepairKind.DismScanHealth, RepairState.Finished, RepairVerdict.CorruptionFound, unchecked((int)0x800F081F),
        "Rep_V_CorruptionFound", "Rep_E_Dism_CorruptionFound", "Hata kodu: 0x800F081F")]
    [InlineData(RepairKind.SfcScanNow, RepairState.Finished, RepairVerdict.Repaired, 1,
        "Rep_V_Repaired", "Rep_E_Sfc_Repaired", "Çıkış kodu: 1")]
    [InlineData(RepairKind.SfcVerifyOnly, RepairState.Finished, RepairVerdict.CorruptionFound, null,
        "Rep_V_CorruptionFound", "Rep_E_SfcVerify_CorruptionFound", null)]
    [InlineData(RepairKind.DismRestoreHealth, RepairState.Failed, RepairVerdict.Healthy, 5,
        "Rep_V_Failed", "Rep_E_Failed", "Hata kodu: 0x00000005")]
    [InlineData(RepairKind.SfcScanNow, RepairState.Cancelled, RepairVerdict.Repaired, null,
        "Rep_V_Cancelled", "Rep_E_Cancelled", null)]
    public void Verdict_explanation_and_code_follow_the_status(
        RepairKind kind, RepairState state, RepairVerdict verdict, int? code,
        string verdictKey, string explanationKey, string? codeLine)
    {
        var status = new RepairStatus { Kind = kind, State = state, Verdict = verdict, Code = code };

        // The texts are compared with the localized strings for the keys, so the test follows the
        // active language's wording.
        Assert.Equal(Loc.Instance[verdictKey], RepairTexts.Verdict(status));
        Assert.Equal(Loc.Instance[explanationKey], RepairTexts.Explanation(status));
        Assert.DoesNotContain("[", RepairTexts.Explanation(status));
        // The signed value of 0x800F081F must print back as its unsigned hex form.
        Assert.Equal(codeLine, RepairTexts.Code(status));
    }
}
