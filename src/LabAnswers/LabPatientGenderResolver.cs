/*
 * Looks up a patient's sex through the injected patient service and maps it onto the lab question
 * gender, returning null when neither applies.
 */
using System;
using System.Threading.Tasks;
using Melteria.MiniEmr.Enums;
using Melteria.UserManagement.Patient;
using Volo.Abp.DependencyInjection;

namespace Melteria.MiniEmr.LabAnswers;

public class LabPatientGenderResolver : ITransientDependency
{
    private readonly IPatientAppService _patientAppService;

    public LabPatientGenderResolver(IPatientAppService patientAppService)
    {
        _patientAppService = patientAppService;
    }

    public async Task<LabQuestionGenderEnum?> ResolveAsync(Guid? patientId)
    {
        // A missing or empty id returns null without calling the patient service.
        if (!patientId.HasValue || patientId == Guid.Empty)
        {
            return null;
        }

        var patient = await _patientAppService.GetAsync(patientId.Value);

        // A null patient, or any gender other than male or female, yields null.
        return patient?.Gender switch
        {
            Gender.Male => LabQuestionGenderEnum.Male,
            Gender.Female => LabQuestionGenderEnum.Female,
            _ => null
        };
    }
}
