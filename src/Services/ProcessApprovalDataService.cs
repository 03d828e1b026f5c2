/*
 * Lists process approval rows for the current user only, by adding the authenticated user id as a
 * SenderId condition to the query context before handing off to the base query.
 */
using BelraNo.Authorization;
using BelraNo.Bpm.Data.Dataviews;
using BelraNo.Database;
using BelraNo.Json;
using BelraNo.Ms.Models;
using SqlSugar;

namespace BelraNo.Bpm.Services;

public class ProcessApprovalDataService : DbDataServiceProvider<ProcessApprovalDv>
{

    protected override List<ProcessApprovalDv> SelectList(ISugarQueryable<ProcessApprovalDv> queryable, DataServiceQueryContext context)
    {
        var authentication= SysaLio.GetRequiredService<IAuthenticationServiceProvider>();
        var userId=authentication.GetAuthUserId();
        if (userId!=null)
        {
            context.Condition?.AddWhere("SenderId",userId.ToString());
            return base.SelectList(queryable, context);
        }
        // With no authenticated user, no rows are returned and the database is not queried.
        return new();
    }
}
