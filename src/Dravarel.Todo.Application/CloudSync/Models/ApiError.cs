/*
 * Builds JSON error results whose body holds a Code and a Message, sent with the given HTTP
 * status. Each named helper fixes the status and code and supplies a default message that callers
 * may replace.
 */
using Microsoft.AspNetCore.Http;
using System.Text.Json;

namespace Dravarel.Todo.Application.CloudSync.Models;

public class ApiErrorResponse
{
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public static class CloudApiErrors
{
    public static IResult Error(int statusCode, string code, string message) =>
        Results.Json(new ApiErrorResponse
        {
            Code = code,
            Message = message
        }, statusCode: statusCode);

    public static IResult Unauthorized(string message = "Unauthorized.") =>
        Error(StatusCodes.Status401Unauthorized, "UNAUTHORIZED", message);

    public static IResult Forbidden(string message = "Forbidden.") =>
        Error(StatusCodes.Status403Forbidden, "FORBIDDEN", message);

    /// <summary>
    /// Shares status 403 with Forbidden, so clients must read Code to tell a missing step-up apart
    /// from a missing permission.
    /// </summary>
    public static IResult SecondFactorRequired(string message = "Second factor required.") =>
        Error(StatusCodes.Status403Forbidden, "SECOND_FACTOR_REQUIRED", message);

    public static IResult BadRequest(string message = "Bad request.") =>
        Error(StatusCodes.Status400BadRequest, "BAD_REQUEST", message);

    public static IResult NotFound(string message = "Not found.") =>
        Error(StatusCodes.Status404NotFound, "NOT_FOUND", message);
}
