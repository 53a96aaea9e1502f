/*
 * Tests the lab result store and the lab report service, each test on a freshly started module
 * with the sample data loaded. A test sends status, result or order-error callbacks through
 * ILabResultStore, built with On and Result. It then reads them back through
 * ILabResultReportAppService or straight from the repositories. Permissions granted partway
 * through a test change the outcome of the later calls on the same app, which is how paid and
 * unpaid access are compared.
 */
using Melteria.MiniEmr.Enums;
using Melteria.MiniEmr.LabResults;
using Melteria.MiniEmr.LabResults.Args;
using Melteria.MiniEmr.Patients;
using Shouldly;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Xunit;
using static Melteria.MiniEmr.Tests.MiniEmrApp;

namespace Melteria.MiniEmr.Tests;

public class LabResultsTests
{
    /// <summary>Fills in the callback's order, order line, patient and service ids.</summary>
    private static T On<T>(int order, int orderService, T args) where T : LabCallbackArgs
    {
        args.OrderId = Order(order);
        args.OrderServiceId = OrderService(orderService);
        args.PatientId = Mara;
        args.ServiceId = Service(orderService);
        return args;
    }

    /// <summary>
    /// A report file number above 1 marks the result as a correction and sets the file name, so
    /// Result("M2", 2) gives blood-panel-v2.pdf with IsCorrection true. Each flag becomes one value
    /// whose SortOrder and code come from its position: flags "H", "L" give C0/H and C1/L.
    /// </summary>
    private static LabResultArgs Result(string messageControlId, int reportFile, params string[] flags) => new()
    {
        MessageControlId = messageControlId,
        IsCorrection = reportFile > 1,
        ReportFileId = File(reportFile),
        ReportFileName = $"blood-panel-v{reportFile}.pdf",
        Values = flags.Select((flag, index) => new LabResultValueArgs { SortOrder = index, Code = $"C{index}", Flag = flag }).ToList(),
    };

    /// <summary>
    /// Reads the line entity from the repository by its order-service id, so tests can assert on
    /// status history and error fields directly.
    /// </summary>
    private static async Task<LabOrderLineEntity> LineAsync(MiniEmrApp app, int orderService) =>
        (await app.Get<IRepository<LabOrderLineEntity, Guid>>().FindAsync(x => x.OrderServiceId == OrderService(orderService)))!;

    [Fact]
    public async Task Order_lab_lines_show_paid_locked_and_report_flags()
    {
        // Each test starts its own application, so permissions and records added here do not carry
        // into other tests.
        await using var app = await StartAsync();
        var store = app.Get<ILabResultStore>();
        await store.RecordStatusAsync(On(1, 1, new LabStatusArgs { Status = LabOrderLineStatusEnum.SampleCollected, StatusName = "Sample collected" }));
        await store.RecordResultAsync(On(1, 1, Result("M1", 1)));
        await store.RecordResultAsync(On(2, 3, Result("M2", 2)));
        var report = app.Get<ILabResultReportAppService>();

        var paid = (await report.GetOrderLabLinesAsync(Order(1))).Single();
        var unpaid = (await report.GetOrderLabLinesAsync(Order(2))).Single();
        // The same unpaid order is read before and after this grant: the line turns from locked
        // without a report to unlocked with one.
        app.Permissions.Add("MiniEmr.LabResults.ViewUnpaid");
        var unpaidViewable = (await report.GetOrderLabLinesAsync(Order(2))).Single();

        // Comparing against a copy with only these properties replaced checks just those fields
        // and lets the rest match by construction.
        paid.ShouldBe(paid with { ServiceName = "Blood panel", Status = "Completed", StatusName = "Sample collected", IsPaid = true, IsLocked = false, HasReport = true });
        (unpaid.IsPaid, unpaid.IsLocked, unpaid.HasReport).ShouldBe((false, true, false));
        (unpaidViewable.IsPaid, unpaidViewable.IsLocked, unpaidViewable.HasReport).ShouldBe((false, false, true));
    }

    [Fact]
    public async Task Order_lab_lines_are_not_found_outside_the_tenant_or_the_enforced_branch()
    {
        await using var app = await StartAsync();
        var report = app.Get<ILabResultReportAppService>();

        // Hidden orders surface as EntityNotFoundException rather than an authorization error,
        // both for the branch case here and for the tenant case below.
        await Should.ThrowAsync<EntityNotFoundException>(() => report.GetOrderLabLinesAsync(Order(3)));
        // A new random tenant id makes sample order 1 unreachable for the rest of this test.
        app.Get<CurrentTenant>().Id = Guid.NewGuid();
        await Should.ThrowAsync<EntityNotFoundException>(() => report.GetOrderLabLinesAsync(Order(1)));
    }

    [Fact]
    public async Task Report_pdf_is_the_current_version_or_the_one_asked_for()
    {
        await using var app = await StartAsync();
        var store = app.Get<ILabResultStore>();
        await store.RecordResultAsync(On(1, 1, Result("M1", 1)));
        await store.RecordResultAsync(On(1, 1, Result("M2", 2)));
        var report = app.Get<ILabResultReportAppService>();

        // Null asks for the current version, which after the correction is version 2; passing 1
        // selects the first upload instead.
        var current = await report.GetPdfAsync(OrderService(1), null);
        var first = await report.GetPdfAsync(OrderService(1), 1);

        (current.FileName, current.ContentType, new StreamReader(current.GetStream()).ReadToEnd()).ShouldBe(
            ("blood-panel-v2.pdf", "application/pdf", "%PDF-1.4\n% Lab report version 2 (corrected)\n%%EOF\n"));
        first.FileName.ShouldBe("blood-panel-v1.pdf");
    }

    [Fact]
    public async Task Report_pdf_is_refused_while_unpaid_and_not_found_without_a_matching_version()
    {
        await using var app = await StartAsync();
        var store = app.Get<ILabResultStore>();
        await store.RecordResultAsync(On(1, 1, Result("M1", 1)));
        await store.RecordResultAsync(On(2, 3, Result("M2", 2)));
        var report = app.Get<ILabResultReportAppService>();

        (await Should.ThrowAsync<AbpAuthorizationException>(() => report.GetPdfAsync(OrderService(3), null)))
            .Message.ShouldBe("The lab results of this service are not paid yet.");
        // With the grant, the same unpaid line's current PDF is returned.
        app.Permissions.Add("MiniEmr.LabResults.ViewUnpaid");
        (await report.GetPdfAsync(OrderService(3), null)).FileName.ShouldBe("blood-panel-v2.pdf");
        await Should.ThrowAsync<EntityNotFoundException>(() => report.GetPdfAsync(OrderService(1), 2));
        await Should.ThrowAsync<EntityNotFoundException>(() => report.GetPdfAsync(OrderService(2), null));
    }

    [Fact]
    public async Task Status_callback_repeated_by_message_control_id_is_skipped()
    {
        await using var app = await StartAsync();
        var store = app.Get<ILabResultStore>();

        // The second callback reuses MessageControlId M1 and is dropped even though its status
        // differs. The two without an id are both kept, so InProgress appears twice. The barcode
        // stays from the first callback, since none of the later ones carries one.
        await store.RecordStatusAsync(On(1, 1, new LabStatusArgs { Status = LabOrderLineStatusEnum.SampleCollected, MessageControlId = "M1", Barcode = "BC-1" }));
        await store.RecordStatusAsync(On(1, 1, new LabStatusArgs { Status = LabOrderLineStatusEnum.Cancelled, MessageControlId = "M1" }));
        await store.RecordStatusAsync(On(1, 1, new LabStatusArgs { Status = LabOrderLineStatusEnum.InProgress }));
        await store.RecordStatusAsync(On(1, 1, new LabStatusArgs { Status = LabOrderLineStatusEnum.InProgress }));

        var line = await LineAsync(app, 1);
        line.StatusHistory.Select(x => x.Status).ShouldBe([LabOrderLineStatusEnum.SampleCollected, LabOrderLineStatusEnum.InProgress, LabOrderLineStatusEnum.InProgress]);
        (line.Status, line.Barcode).ShouldBe((LabOrderLineStatusEnum.InProgress, "BC-1"));
    }

    [Fact]
    public async Task Result_versions_supersede_each_other_and_carry_the_critical_flag()
    {
        await using var app = await StartAsync();
        var store = app.Get<ILabResultStore>();

        // The third callback repeats M1 and is skipped, so version 1 keeps its original flags.
        // "ll" in lower case counts as critical, while H and L in version 2 do not. Only two
        // events are published.
        await store.RecordResultAsync(On(1, 1, Result("M1", 1, "N", "ll")));
        await store.RecordResultAsync(On(1, 1, Result("M2", 2, "H", "L")));
        await store.RecordResultAsync(On(1, 1, Result("M1", 1, "HH")));

        // Sorted by version because the repository list order is not asserted.
        var versions = (await app.Get<IRepository<LabResultVersionEntity, Guid>>().GetListAsync(x => true)).OrderBy(x => x.Version).ToList();
        versions.Select(x => (x.Version, x.IsCurrent, x.SupersededAt.HasValue, x.HasCritical)).ShouldBe([(1, false, true, true), (2, true, false, false)]);
        app.Events<LabResultRecordedLocalEvent>().Select(x => (x.Version, x.IsCorrection, x.HasCritical)).ShouldBe([(1, false, true), (2, true, false)]);
        (await LineAsync(app, 1)).Status.ShouldBe(LabOrderLineStatusEnum.Completed);
    }

    [Fact]
    public async Task Order_error_repeated_with_the_same_kind_and_reason_keeps_its_time()
    {
        await using var app = await StartAsync();
        var store = app.Get<ILabResultStore>();
        // Fixed times let the test tell which occurrence time was kept.
        var first = new DateTime(2026, 12, 22, 12, 0, 0);
        var later = first.AddHours(1);

        // A repeat with the same kind and reason keeps the first OccurredAt. "hemolysed" differs
        // only in case, yet it replaces both the reason and the time, so the comparison is
        // case-sensitive.
        await store.RecordOrderErrorAsync(On(2, 3, new LabOrderErrorArgs { Kind = LabOrderErrorKindEnum.SampleRejected, Reason = "Hemolysed", OccurredAt = first }));
        await store.RecordOrderErrorAsync(On(2, 3, new LabOrderErrorArgs { Kind = LabOrderErrorKindEnum.SampleRejected, Reason = "Hemolysed", OccurredAt = later }));
        var repeated = (await LineAsync(app, 3)).OrderErrorAt;
        await store.RecordOrderErrorAsync(On(2, 3, new LabOrderErrorArgs { Kind = LabOrderErrorKindEnum.SampleRejected, Reason = "hemolysed", OccurredAt = later }));

        repeated.ShouldBe(first);
        var line = await LineAsync(app, 3);
        (line.OrderErrorReason, line.OrderErrorAt).ShouldBe(("hemolysed", later));
    }
}
