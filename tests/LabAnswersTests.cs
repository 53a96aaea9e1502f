/*
 * Tests MiniEmr's lab-answer features end to end against an app started fresh by StartAsync in
 * each test: the questionnaire service, the gate that validates answers per order line, the
 * recorder that stores line answers and chronic patient answers, and the masterdata question
 * source. Line pairs OrderService(n) with Service(n) and ServiceNames[n], so one number names one
 * ordered service throughout. Outcomes are read back through the reader, the chronic-answer
 * repository, the events the app records, or the returned error messages. Access is switched off
 * by editing app.Permissions and app.Features.
 */
using FluentResults;
using Melteria.Masterdata.Service;
using Melteria.MiniEmr.LabAnswers;
using Melteria.MiniEmr.Localization;
using Melteria.Shared.Common;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using NSubstitute;
using Shouldly;
using Volo.Abp;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Repositories;
using Xunit;
using static Melteria.MiniEmr.Tests.MiniEmrApp;

namespace Melteria.MiniEmr.Tests;

public class LabAnswersTests
{
    /// <summary>
    /// Keyed by the same index Line uses; every validation message the tests expect starts with one
    /// of these names and a colon.
    /// </summary>
    private static readonly Dictionary<int, string> ServiceNames = new() { [1] = "Blood panel", [2] = "Chest X-ray", [3] = "Lipid profile" };

    /// <summary>Answers written as "name=value;name=value".</summary>
    private static List<LabAnswerInputDto> Answers(string answers) =>
        answers.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('=')).Select(x => new LabAnswerInputDto { QuestionName = x[0], Value = x[1] }).ToList();

    /// <summary>
    /// Builds one order line whose ids and name all come from one index, e.g. Line(3,
    /// "fastingHours=12") is the Lipid profile line with one answer; an empty answer string gives a
    /// line with no answers.
    /// </summary>
    private static RecordedLabLineArgs Line(int orderService, string answers) => new()
    {
        OrderServiceId = OrderService(orderService),
        ServiceId = Service(orderService),
        ServiceName = ServiceNames[orderService],
        Answers = Answers(answers),
    };

    [Fact]
    public async Task Questionnaire_lists_each_service_with_questions_in_order_and_prefills_chronic_answers()
    {
        await using var app = await StartAsync();
        await app.Get<ILabAnswerRecorder>().RecordAsync(Order(1), Mara, [Line(1, "fasting=true;bloodType=A")]);

        // Service(1) is asked for twice and Service(2) once, yet a single entry is expected, so a
        // repeated id is listed once and a service with no questions is left out.
        var questionnaire = (await app.Get<ILabQuestionnaireAppService>().GetQuestionnaireAsync(Mara, [Service(1), Service(2), Service(1)])).Value!;

        var questions = questionnaire.Single().Questions;
        // Only bloodType comes back prefilled, though fasting was recorded too, so only chronic
        // answers prefill; the expected tuple order fixes the order the questions are listed in.
        questions.Select(x => (x.Name, x.PrefilledValue)).ShouldBe([("pregnant", null), ("fasting", null), ("diabetic", null), ("bloodType", "A")]);
    }

    [Fact]
    public async Task Answers_are_read_and_updated_with_the_edit_permission_only()
    {
        await using var app = await StartAsync();
        await app.Get<ILabAnswerRecorder>().RecordAsync(Order(1), Mara, [Line(1, "fasting=true")]);
        var questionnaire = app.Get<ILabQuestionnaireAppService>();

        var answers = (await questionnaire.GetAnswersAsync(OrderService(1))).Value!;
        // The answers were read before this line, so only the two calls below run without the edit
        // permission, and both must be refused, the read as well as the update.
        app.Permissions.Remove("MiniEmr.LabAnswers.Edit");

        answers.ShouldBe([new LabAnswerDto("fasting", "Have you fasted?", Enums.LabQuestionTypeEnum.YesNo, "true", false)]);
        await Should.ThrowAsync<AbpAuthorizationException>(() => questionnaire.GetAnswersAsync(OrderService(1)));
        await Should.ThrowAsync<AbpAuthorizationException>(() => questionnaire.UpdateAnswersAsync(OrderService(1), new UpdateLabAnswersDto { Answers = Answers("pregnant=false;fasting=false") }));
    }

    [Fact]
    public async Task Updating_answers_stores_them_and_publishes_the_change()
    {
        await using var app = await StartAsync();
        var questionnaire = app.Get<ILabQuestionnaireAppService>();

        var result = await questionnaire.UpdateAnswersAsync(OrderService(1), new UpdateLabAnswersDto { Answers = Answers("pregnant=false;fasting=true") });

        result.IsSuccess.ShouldBeTrue();
        (await questionnaire.GetAnswersAsync(OrderService(1))).Value!.Select(x => x.Value).ShouldBe(["false", "true"]);
        // One update must publish exactly one change event, carrying the ids of order 1, its line
        // and Mara.
        var changed = app.Events<LabAnswersChangedLocalEvent>().Single();
        (changed.OrderId, changed.OrderServiceId, changed.PatientId).ShouldBe((Order(1), OrderService(1), Mara));
    }

    [Fact]
    public async Task Updating_answers_fails_on_invalid_answers_or_an_unknown_order_line_without_storing()
    {
        await using var app = await StartAsync();
        var questionnaire = app.Get<ILabQuestionnaireAppService>();

        // Mara gets the required pregnant question, so answering only fasting is rejected.
        var invalid = await questionnaire.UpdateAnswersAsync(OrderService(1), new UpdateLabAnswersDto { Answers = Answers("fasting=true") });
        // An id matching no ordered service, sent with no answers, fails on the lookup rather than
        // on validation.
        var unknown = await questionnaire.UpdateAnswersAsync(Guid.NewGuid(), new UpdateLabAnswersDto());

        invalid.Errors.Single().Message.ShouldBe("Blood panel: the question \"Are you pregnant?\" must be answered.");
        unknown.Errors.Single().Message.ShouldBe("The ordered service was not found.");
        (await questionnaire.GetAnswersAsync(OrderService(1))).Value.ShouldBeEmpty();
        // Neither failed call may store answers or publish an event.
        app.Events<LabAnswersChangedLocalEvent>().ShouldBeEmpty();
    }

    [Fact]
    public async Task Gate_passes_valid_answers_on_every_line()
    {
        await using var app = await StartAsync();

        // The Lipid profile line shows the multi-choice form: choices separated by a tilde, with
        // spaces around it allowed.
        var result = await app.Get<ILabAnswerGate>().ValidateAsync(Mara,
            [Line(1, "pregnant=false;fasting=true;bloodType=A"), Line(3, "fastingHours=12;medications=statin ~ aspirin")]);

        result.IsSuccess.ShouldBeTrue();
    }

    /// <summary>
    /// Each case breaks one rule and expects exactly one error. The flag picks Mara (female) or
    /// Tomas; for Tomas the pregnant question does not exist, so answering it is an unknown
    /// question, while for Mara leaving it out breaks the required rule. Choices match
    /// case-sensitively ("a" against "A"), "yes" is refused for a yes/no question, a negative hour
    /// count is invalid, a repeated choice fails, and the Chest X-ray line has no questions at all.
    /// </summary>
    [Theory]
    [InlineData(false, 1, "fasting=true;pregnant=false", "Blood panel: there is no question named pregnant.")]
    [InlineData(true, 1, "fasting=true", "Blood panel: the question \"Are you pregnant?\" must be answered.")]
    [InlineData(false, 1, "fasting=true;fasting=false", "Blood panel: the question \"Have you fasted?\" is answered more than once.")]
    [InlineData(false, 1, "fasting=true;bloodType=a", "Blood panel: the answer to \"Blood type\" is not one of its choices.")]
    [InlineData(false, 1, "fasting=yes", "Blood panel: the answer to \"Have you fasted?\" is not a valid value.")]
    [InlineData(false, 3, "fastingHours=-5", "Lipid profile: the answer to \"Hours since last meal\" is not a valid value.")]
    [InlineData(false, 3, "fastingHours=12;medications=statin~statin", "Lipid profile: the answer to \"Medications taken\" is not one of its choices.")]
    [InlineData(false, 2, "contrast=none", "Chest X-ray: there is no question named contrast.")]
    public async Task Gate_reports_the_first_broken_rule(bool female, int orderService, string answers, string message)
    {
        await using var app = await StartAsync();

        var result = await app.Get<ILabAnswerGate>().ValidateAsync(female ? Mara : Tomas, [Line(orderService, answers)]);

        result.Errors.Single().Message.ShouldBe(message);
    }

    [Fact]
    public async Task Gate_lets_everything_pass_while_the_feature_is_off()
    {
        await using var app = await StartAsync();
        // With no features enabled even an answer to a question no service has (smoker) passes.
        app.Features.Clear();

        (await app.Get<ILabAnswerGate>().ValidateAsync(Tomas, [Line(1, "smoker=true")])).IsSuccess.ShouldBeTrue();
    }

    [Fact]
    public async Task Recorder_replaces_line_answers_and_keeps_one_chronic_answer_per_question()
    {
        await using var app = await StartAsync();
        var recorder = app.Get<ILabAnswerRecorder>();

        await recorder.RecordAsync(Order(1), Mara, [Line(1, "bloodType=A;diabetic=true")]);
        await recorder.RecordAsync(Order(2), Mara, [Line(3, "medications=aspirin ~ statin")]);
        // Recording order 1 again replaces its line answers: diabetic from the first call is gone
        // from the line, and Line(2, "") with no answers adds no line of its own.
        var result = await recorder.RecordAsync(Order(1), Mara, [Line(1, "bloodType=B"), Line(2, "")]);

        result.IsSuccess.ShouldBeTrue();
        (await app.Get<ILabAnswerReader>().GetByOrderIdAsync(Order(1))).Single().Answers.Select(x => x.Value).ShouldBe(["B"]);
        var chronic = await app.Get<IRepository<PatientChronicAnswerEntity, Guid>>().GetListAsync(x => x.PatientId == Mara);
        // Chronic answers are kept per patient across orders: bloodType is overwritten with B,
        // diabetic stays though the line no longer has it, and the medications value from order 2
        // is stored without the spaces around its tilde.
        chronic.Select(x => (x.QuestionName, x.Value)).OrderBy(x => x.QuestionName)
            .ShouldBe([("bloodType", "B"), ("diabetic", "true"), ("medications", "aspirin~statin")]);
    }

    [Fact]
    public async Task Recorder_stores_nothing_when_a_line_fails_or_the_feature_is_off()
    {
        await using var app = await StartAsync();
        var recorder = app.Get<ILabAnswerRecorder>();

        // The first line is valid and the second is not, yet nothing from either is stored, so
        // recording is all or nothing across lines.
        var failed = await recorder.RecordAsync(Order(1), Mara, [Line(1, "bloodType=A"), Line(3, "fastingHours=many")]);
        app.Features.Clear();
        // With the feature off the recorder reports success but stores nothing.
        var off = await recorder.RecordAsync(Order(1), Mara, [Line(1, "bloodType=A")]);

        failed.Errors.Single().Message.ShouldBe("Lipid profile: the answer to \"Hours since last meal\" is not a valid value.");
        off.IsSuccess.ShouldBeTrue();
        (await app.Get<ILabAnswerReader>().GetByOrderIdAsync(Order(1))).ShouldBeEmpty();
        (await app.Get<IRepository<PatientChronicAnswerEntity, Guid>>().GetListAsync(x => true)).ShouldBeEmpty();
    }

    /// <summary>
    /// The raised message is the masterdata error messages joined by "; ", or the localized
    /// load-failed text when the failure carries no errors.
    /// </summary>
    [Theory]
    [InlineData("Service A is gone;Service B is gone", "Service A is gone; Service B is gone")]
    [InlineData("", "The lab questions could not be loaded.")]
    public async Task Masterdata_failure_is_raised_with_its_messages_or_the_load_failed_text(string errors, string message)
    {
        await using var app = await StartAsync();
        var masterdata = Substitute.For<IServiceServiceAppService>();
        // The substitute's result leaves IsSuccess false and Value null, with one error per
        // ';'-separated part of the case string; the empty case gives a failure with no errors.
        masterdata.GetQuestionsByServiceIdsAsync(Arg.Any<List<Guid>>()).Returns(new ResultDto<List<ServiceQuestionsDto>>
        {
            Errors = errors.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(x => new ResultErrorDto { Message = x }).ToList(),
        });
        // The source is built directly around the substitute instead of being taken from the app,
        // which supplies only the localizer.
        var source = new MasterdataLabQuestionSource(masterdata, app.Get<IStringLocalizer<MiniEmrResource>>(), NullLogger<MasterdataLabQuestionSource>.Instance);

        (await Should.ThrowAsync<UserFriendlyException>(() => source.GetQuestionsAsync([Service(1)]))).Message.ShouldBe(message);
    }
}
