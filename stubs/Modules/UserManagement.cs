/*
 * Stand-in for the clinic system's Melteria.UserManagement module, which is not here: the patient
 * service answers from the patients put in the in-memory data store.
 */
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;

namespace Melteria.UserManagement.Patient
{
    public enum Gender
    {
        Unknown,
        Male,
        Female,
        Other
    }

    public class PatientDto
    {
        public Guid Id { get; set; }

        public string? FirstName { get; set; }

        public string? MiddleName { get; set; }

        public string? LastName { get; set; }

        public string? Code { get; set; }

        public Gender Gender { get; set; }

        public DateTime? DateOfBirth { get; set; }

        public string? IdentityTypeValue { get; set; }
    }

    public interface IPatientAppService
    {
        Task<PatientDto> GetAsync(Guid id);
    }

    public class PatientAppService(InMemoryDataStore store) : IPatientAppService, ITransientDependency
    {
        public Task<PatientDto> GetAsync(Guid id)
        {
            var patient = store.Set<PatientDto>().SingleOrDefault(x => x.Id == id)
                ?? throw new EntityNotFoundException(typeof(PatientDto), id);
            return Task.FromResult(patient);
        }
    }
}
