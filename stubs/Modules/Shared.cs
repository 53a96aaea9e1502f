/*
 * Stand-in for the clinic system's Melteria.Shared module, which is not here: its application
 * module and the result DTO that app services return, built from FluentResults results.
 */
using FluentResults;
using Volo.Abp.Modularity;

namespace Melteria.Shared
{
    public class sharedApplicationModule : AbpModule
    {
    }
}

namespace Melteria.Shared.Common
{
    public class ResultErrorDto
    {
        public string Message { get; set; } = string.Empty;
    }

    public class ResultDto
    {
        public bool IsSuccess { get; set; }

        public List<ResultErrorDto> Errors { get; set; } = [];
    }

    public class ResultDto<T> : ResultDto
    {
        public T? Value { get; set; }
    }

    public static class ResultDtoExtensions
    {
        public static ResultDto ToResultDto(this Result result)
        {
            return new ResultDto { IsSuccess = result.IsSuccess, Errors = ToErrors(result.Errors) };
        }

        public static ResultDto<T> ToResultDto<T>(this Result<T> result)
        {
            return new ResultDto<T>
            {
                IsSuccess = result.IsSuccess,
                Errors = ToErrors(result.Errors),
                Value = result.ValueOrDefault
            };
        }

        private static List<ResultErrorDto> ToErrors(IEnumerable<IError> errors)
        {
            return errors.Select(e => new ResultErrorDto { Message = e.Message }).ToList();
        }
    }
}
