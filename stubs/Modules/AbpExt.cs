/*
 * Stand-in for the AbpExt.BranchAuthority and AbpExt.FileManagement packages, which are not
 * served: the caller's current branch is a setting, and files are read from the in-memory data store.
 */
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;

namespace AbpExt.BranchAuthority.Abstractions
{
    public interface ICurrentAuthorityBranch
    {
        Guid? Id { get; }
    }

    public class CurrentAuthorityBranch : ICurrentAuthorityBranch, ISingletonDependency
    {
        public Guid? Id { get; set; }
    }
}

namespace AbpExt.FileManagement.Files
{
    public class StoredFileDto
    {
        public Guid Id { get; set; }

        public string FileName { get; set; } = string.Empty;

        public byte[] Content { get; set; } = [];
    }

    public interface IFilesAppService
    {
        Task<(string FileName, byte[] Content)> DownloadFileAsync(Guid id);
    }

    public class FilesAppService(InMemoryDataStore store) : IFilesAppService, ITransientDependency
    {
        public Task<(string FileName, byte[] Content)> DownloadFileAsync(Guid id)
        {
            var file = store.Set<StoredFileDto>().SingleOrDefault(x => x.Id == id)
                ?? throw new EntityNotFoundException(typeof(StoredFileDto), id);
            return Task.FromResult((file.FileName, file.Content));
        }
    }
}
