using Dapper;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Filter;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Example;

/// <summary>
/// Notes in the database of the unit of work named by the key; the filters close each key's
/// transaction when the action ends.
/// </summary>
[ApiController]
[Route("notes/{key}")]
[UnitOfWork<IDbTransaction>("mysql")]
[UnitOfWork<IDbTransaction>("postgres")]
public class NotesController : ControllerBase
{
    private IUnitOfWork<IDbTransaction> UnitOfWork(string key)
    {
        return HttpContext.RequestServices.GetRequiredKeyedService<IUnitOfWork<IDbTransaction>>(key);
    }

    /// <summary>
    /// Writes each text; an empty one answers 400, so the texts written before it are rolled back.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Post(string key, [FromBody] string[] texts)
    {
        var unitOfWork = UnitOfWork(key);
        foreach (var text in texts)
        {
            if (string.IsNullOrEmpty(text))
            {
                return BadRequest("A note's text can't be empty.");
            }
            await unitOfWork.WriteAsync(transaction => transaction.Connection!.ExecuteAsync(
                "INSERT INTO notes(text) VALUES(@text)", new { text }, transaction));
        }
        return Ok(texts.Length);
    }

    [HttpGet]
    public Task<IEnumerable<string>> Get(string key)
    {
        return UnitOfWork(key).ReadAsync(transaction => transaction.Connection!.QueryAsync<string>(
            "SELECT text FROM notes ORDER BY id", transaction: transaction));
    }
}
