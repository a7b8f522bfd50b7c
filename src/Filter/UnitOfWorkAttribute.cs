/*
 * Runs after the action and ends the request's unit of work for one key: it commits when the
 * result's status is 200 to 202 and rolls back otherwise. The unit of work is resolved as a keyed
 * scoped service from the request's services, so within a request it is the same instance the
 * action used. A matching SkipUnitOfWorkAttribute on the endpoint leaves the transaction
 * untouched. Any failure while choosing or ending the transaction is logged and replaced by an
 * ApiFatalException with a translated message.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Data.Attributes;
using Jalvavik.Monitoring.Abstract;
using Jalvavik.Monitoring.Factory;
using System;
using System.Linq;

namespace Jalvavik.Api.Data.Filter;
using static Jalvavik.Core.Extensions.StringExtensions;
using static Jalvavik.Monitoring.Factory.MonitoringServiceFactory;
using static Jalvavik.Localization.TranslatorExtension;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class UnitOfWorkAttribute<TDataContextTransaction> :
    ActionFilterAttribute
    where TDataContextTransaction : class
{
    private readonly string _unitOfWorkKey;

    /// <summary>
    /// An invalid key throws when the attribute is constructed, not when a request arrives.
    /// </summary>
    public UnitOfWorkAttribute(string unitOfWorkKey)
    {
        if(!unitOfWorkKey.IsValidStr())
        {
            throw new ArgumentException("UnitOfWork key must be a non-empty string.", nameof(unitOfWorkKey));
        }
        _unitOfWorkKey = unitOfWorkKey;
    }


    public override void OnActionExecuted(
        ActionExecutedContext context)
    {
        
        var skipAttributes = context.ActionDescriptor.EndpointMetadata
            .OfType<SkipUnitOfWorkAttribute>()
            .ToList();
        // A skip with no key matches every key; a keyed one only its own.
        if (skipAttributes.Any(att => att.UnitOfWorkKey == null || att.UnitOfWorkKey == _unitOfWorkKey))
        {
            return;
        }
        ArgumentNullException.ThrowIfNull(context, nameof(context));
        base.OnActionExecuted(context);
        var serviceProvider = context.HttpContext.RequestServices;
        // This resolution sits outside the try block, so a missing registration throws as it is
        // rather than as ApiFatalException.
        var unitOfWork = serviceProvider.GetRequiredKeyedService<
            IUnitOfWork<TDataContextTransaction>> (_unitOfWorkKey);
        var monitoring = serviceProvider.GetRequiredService<IMonitoringService>();
        try
        {
            int? statusCode = null;
            if (context.Result is ObjectResult objectResult)
            {
                // An ObjectResult with no status set is written as 200.
                statusCode = objectResult.StatusCode ?? 200;

            }
            else
            if (context.Result is FileResult)
            {
                // A FileResult counts as 200 whatever status it would write.
                statusCode = 200;
            }
            else
            if (context.Result is RedirectResult)
            {
                // A redirect counts as success and commits, even though the response itself is a
                // 3xx.
                statusCode = 200;
            }
            else
            if (context.Result is ApiActionResult)
            {
                // An ApiActionResult counts as 200 whatever it writes.
                statusCode = 200;
            }
            else
            if (context.Result is IStatusCodeActionResult statusCodeResult)
            {
                // Ok, NoContent, Json and Content results; one with no status set is written as 200.
                statusCode = statusCodeResult.StatusCode ?? 200;
            }
            // Any other result type, and a null Result, falls back to 502 and so rolls back.
            statusCode ??= 502;

            monitoring.AddTraceEvent("Api call ended", ("statusCode", statusCode?.ToString() ?? "502"));

            // Only 200, 201 and 202 commit; a NoContentResult, for example, carries 204 and rolls
            // back. Either call does nothing when no transaction was started.
            if (statusCode >= 200 && statusCode <= 202)
            {
                unitOfWork.CommitActiveTransaction();
            }
            else
            {
                unitOfWork.RollbackActiveTransaction();
            }
        }
        catch (Exception ex)
        {
            monitoring.LogException(ex);
            // The original exception survives only in the log; the caller sees the translated
            // fatal error.
            throw new ApiFatalException(Translate("General.Fatal"));
        }
    }
}
