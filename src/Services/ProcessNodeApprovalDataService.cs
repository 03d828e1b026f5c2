/*
 * Lists process node approval rows for the current user only: the authenticated user id, as a
 * string, becomes an ApprovalId condition on the query context before the base query runs.
 */
using BelraNo.Authorization;
using BelraNo.Bpm.Data.Dataviews;
using BelraNo.Database;
using BelraNo.Json;
using BelraNo.Ms.Models;
using SqlSugar;

namespace BelraNo.Bpm.Services;

public class ProcessNodeApprovalDataService : DbDataServiceProvider<ProcessNodeApprovalDv>
{

    protected override List<ProcessNodeApprovalDv> SelectList(ISugarQueryable<ProcessNodeApprovalDv> queryable, DataServiceQueryContext context)
    {
        var authentication = SysaLio.GetRequiredService<IAuthenticationServiceProvider>();
        var userId = authentication.GetAuthUserId();
        if (userId != null)
        {
            context.Condition?.AddWhere("ApprovalId", userId.ToString());
            return base.SelectList(queryable, context); 
        }
        // Without a user id, nothing is queried and the caller gets an empty list.
        return new();
    }
}
