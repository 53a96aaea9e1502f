/*
 * Tests the patient vault service on a freshly started module with the sample data loaded. Some
 * tests first record lab answers or lab results. Each then reads the patient header or a page of
 * visits and checks the contents, lab locking and the redaction of other branches. Permission and
 * feature sets are edited between calls to show how each one gates what is returned.
 */
using Melteria.MiniEmr.LabAnswers;
using Melteria.MiniEmr.LabResults;
using Melteria.MiniEmr.LabResults.Args;
using Melteria.MiniEmr.PatientVault;
using Shouldly;
using Volo.Abp.Authorization;
using Xunit;
using static Melteria.MiniEmr.Tests.MiniEmrApp;

namespace Melteria.MiniEmr.Tests;

public class PatientVaultTests
{
    [Fact]
    public async Task Header_shows_the_patient()
    {
        await using var app = await StartAsync();

        // The call returns a wrapper, and Value holds the header.
        var header = (await app.Get<IPatientVaultAppService>().GetHeaderAsync(Mara)).Value!;

        header.ShouldBe(new VaultPatientHeaderDto(Mara, "Mara J. Olsen", "P-1001", "Female", new DateTime(1988, 4, 12), "Passport AB123456"));
    }

    [Fact]
    public async Task Visits_page_carries_attachments_reports_answers_and_results_and_redacts_other_branches()
    {
        await using var app = await StartAsync();
        // Answers stored under the question name "bloodType" come back labelled "Blood type", as
        // the assertion on the visit's lab answers expects.
        await app.Get<ILabAnswerRecorder>().RecordAsync(Order(1), Mara,
        [
            new RecordedLabLineArgs
            {
                OrderServiceId = OrderService(1), ServiceId = Service(1), ServiceName = "Blood panel",
                Answers = [new LabAnswerInputDto { QuestionName = "bloodType", Value = "A" }],
            },
        ]);
        // A single value flagged HH is enough for the current version to report HasCritical.
        await app.Get<ILabResultStore>().RecordResultAsync(new LabResultArgs
        {
            OrderId = Order(1), OrderServiceId = OrderService(1), ServiceId = Service(1), MessageControlId = "M1",
            Values = [new LabResultValueArgs { Code = "GLU", Value = "312", Flag = "HH" }],
        });

        var page = (await app.Get<IPatientVaultAppService>().GetVisitsAsync(
            new GetVaultVisitsDto { PatientId = Mara, MaxResultCount = 10 })).Value!;

        // Three visits are returned with the newest code first, and Items[1] is ORD-501.
        page.TotalCount.ShouldBe(3);
        page.Items.Select(x => x.Code).ShouldBe(["ORD-502", "ORD-501", "ORD-377"]);
        var visit = page.Items[1];
        visit.Attachments.Select(x => (x.FileName, x.IsMedical)).ShouldBe([("referral.pdf", false), ("previous-ecg.pdf", true)]);
        visit.Services[0].LabAnswers.ShouldBe([new VaultLabAnswerDto("Blood type", "A", true)]);
        var current = visit.Services[0].LabResult!.Current!;
        (current.Version, current.HasCritical, current.Values[0].Value).ShouldBe((1, true, "312"));
        visit.Services[1].Reports.ShouldBe([new VaultReportDto("ACC-9001", "Approved", true, "reports/ACC-9001.pdf")]);
        // The ORD-377 visit belongs to another branch: its diagnosis, attachments and reports are
        // blanked, while the visit itself still appears.
        var other = page.Items[2];
        (other.IsOtherBranch, other.Diagnosis, other.Attachments.Count, other.Services[0].Reports.Count).ShouldBe((true, null, 0, 0));
    }

    [Fact]
    public async Task Visits_are_paged_within_bounds_and_redacted_only_when_the_branch_is_enforced()
    {
        await using var app = await StartAsync();
        var vault = app.Get<IPatientVaultAppService>();

        var second = (await vault.GetVisitsAsync(new GetVaultVisitsDto { PatientId = Mara, SkipCount = 1, MaxResultCount = 1 })).Value!;
        // A negative skip and a zero page size are clamped, so the call still returns one item
        // from the start.
        var clamped = (await vault.GetVisitsAsync(new GetVaultVisitsDto { PatientId = Mara, SkipCount = -3, MaxResultCount = 0 })).Value!;
        // Without the enforce permission, no visit is redacted and ORD-377's diagnosis "Knee pain"
        // shows.
        app.Permissions.Remove("Ris.EnforceBranchSwitch");
        var unenforced = (await vault.GetVisitsAsync(new GetVaultVisitsDto { PatientId = Mara, MaxResultCount = 10 })).Value!;

        (second.TotalCount, second.Items.Single().Code).ShouldBe((3, "ORD-501"));
        clamped.Items.Single().Code.ShouldBe("ORD-502");
        unenforced.Items.ShouldAllBe(x => !x.IsOtherBranch);
        unenforced.Items[2].Diagnosis.ShouldBe("Knee pain");
    }

    [Fact]
    public async Task Vault_needs_its_permission_and_feature()
    {
        await using var app = await StartAsync();
        var vault = app.Get<IPatientVaultAppService>();

        // Turning all features off denies access, and so does restoring the feature while the
        // vault permission is removed.
        app.Features.Clear();
        await Should.ThrowAsync<AbpAuthorizationException>(() => vault.GetHeaderAsync(Mara));
        app.Features.Add("MiniEmr.Enable");
        app.Permissions.Remove("MiniEmr.Vault");
        await Should.ThrowAsync<AbpAuthorizationException>(() => vault.GetHeaderAsync(Mara));
    }

    [Fact]
    public async Task Unpaid_lab_results_stay_locked_unless_unpaid_viewing_is_granted()
    {
        await using var app = await StartAsync();
        await app.Get<ILabResultStore>().RecordResultAsync(new LabResultArgs
        {
            OrderId = Order(2), OrderServiceId = OrderService(3), ServiceId = Service(3), MessageControlId = "M1",
            Values = [new LabResultValueArgs { Code = "LDL", Value = "99" }],
        });
        var vault = app.Get<IPatientVaultAppService>();
        // A page of one takes the newest visit, and its first service carries the result recorded
        // above.
        async Task<VaultLabResultDto?> LipidResult() =>
            (await vault.GetVisitsAsync(new GetVaultVisitsDto { PatientId = Mara, MaxResultCount = 1 })).Value!.Items[0].Services[0].LabResult;

        var locked = (await LipidResult())!;
        app.Permissions.Add("MiniEmr.LabResults.ViewUnpaid");
        var unlocked = (await LipidResult())!;
        // Removing the base lab results permission hides the result entirely, even with unpaid
        // viewing still granted.
        app.Permissions.Remove("MiniEmr.LabResults");
        var withoutGrant = await LipidResult();

        (locked.IsPaid, locked.IsLocked, locked.Current).ShouldBe((false, true, null));
        (unlocked.IsPaid, unlocked.IsLocked, unlocked.Current!.Values[0].Value).ShouldBe((false, false, "99"));
        withoutGrant.ShouldBeNull();
    }
}
