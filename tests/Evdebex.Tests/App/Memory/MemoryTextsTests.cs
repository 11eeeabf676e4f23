/*
 * What the Memory page and the journal say for each step outcome, with the process and volume
 * counts and Windows' own error text and code (in Turkish, the start language).
 */
using Evdebex.App.Localization;
using Evdebex.Core.Memory;

namespace Evdebex.Tests.App.Memory;

public sealed class MemoryTextsTests
{
    /// <summary>
    /// Every case gets the same counts: 41 processed, 3 protected, 2 denied. Only the working-set
    /// and modified-cache sentences use them on success, and the standby list just reports
    /// completion. Partial always shows an eight-digit hex code, even 0. Failed appends the code
    /// only when it is non-zero: 5 becomes 0x00000005, and with 0 the message stands alone.
    /// </summary>
    [Theory]
    [InlineData(MemoryAreas.ProcessWorkingSets, MemoryStepOutcome.Succeeded, 0, null,
        "41 işlem kırpıldı, 3 korumalı işlem atlandı, 2 işlem erişime izin vermedi.")]
    [InlineData(MemoryAreas.ModifiedFileCache, MemoryStepOutcome.Succeeded, 0, null, "41 birimin önbelleği diske yazıldı.")]
    [InlineData(MemoryAreas.StandbyList, MemoryStepOutcome.Succeeded, 0, null, "Tamamlandı.")]
    [InlineData(MemoryAreas.ProcessWorkingSets, MemoryStepOutcome.Partial, 0, null,
        "Kısmen: 41 tamamlandı, 2 erişime izin vermedi (0x00000000).")]
    [InlineData(MemoryAreas.StandbyList, MemoryStepOutcome.NeedsAdministrator, 0, null, "Yönetici izni gerekiyor.")]
    [InlineData(MemoryAreas.RegistryCache, MemoryStepOutcome.NotSupported, 0, null, "Bu sistemde desteklenmiyor.")]
    [InlineData(MemoryAreas.StandbyList, MemoryStepOutcome.Failed, 5, "Erişim engellendi.",
        "Başarısız: Erişim engellendi. (0x00000005)")]
    [InlineData(MemoryAreas.SystemFileCache, MemoryStepOutcome.Failed, 0, "Parametre yanlış.", "Başarısız: Parametre yanlış.")]
    public void Step_gives_the_sentence_for_its_outcome(
        MemoryAreas area, MemoryStepOutcome outcome, int code, string? message, string expected)
    {
        // The counts are set whatever the area, so MemoryTexts.Step alone decides which of them
        // appear in the sentence.
        var step = new MemoryStepResult
        {
            Area = area, Outcome = outcome, Processed = 41, Protected = 3, Denied = 2, ErrorCode = code, Message = message,
        };

        Assert.Equal(expected, MemoryTexts.Step(step));
    }
}
