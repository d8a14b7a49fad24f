/*
 * Runs table commands over two data tables in a single task and checks the new tables and values
 * they write. The steps chain: distinct feeds join, join feeds groupby and filter, while lookup
 * and rowcount read the original tables.
 */
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Tests.Execution;

public sealed class DataTableTests
{
    [Fact]
    public async Task Join_distinct_group_by_lookup_and_filter_build_new_tables()
    {
        // Orders has four rows, the last two differing only in the case of 'A'; customers is given
        // as a list of records with a lowercase "cust" column.
        var run = await TaskRun.RunAsync("""
            [{'type':'set','params':{'name':'orders','type':'datatable','value':'{\'columns\':[\'Id\',\'Cust\',\'Amount\'],\'rows\':[[1,\'A\',10],[2,\'b\',5],[3,\'A\',7],[3,\'a\',7]]}'}},
             {'type':'set','params':{'name':'customers','type':'datatable','value':'[{\'cust\':\'A\',\'Name\':\'Acme\'},{\'cust\':\'B\',\'Name\':\'Bolt\'}]'}},
             {'type':'variable','params':{'action':'distinct','name':'orders','output':'unique'}},
             {'type':'variable','params':{'action':'join','name':'unique','with':'$customers$','on':'Cust','type':'left','output':'joined'}},
             {'type':'variable','params':{'action':'groupby','name':'joined','columns':'Name','aggregates':'Total=sum(Amount),Orders=count()','output':'totals'}},
             {'type':'variable','params':{'action':'lookup','name':'customers','column':'CUST','value':'b','return':'name','output':'found'}},
             {'type':'variable','params':{'action':'lookup','name':'customers','column':'Cust','value':'Z','default':'none','output':'missing'}},
             {'type':'variable','params':{'action':'filter','name':'joined','column':'amount','operator':'>','value':'6','output':'big'}},
             {'type':'variable','params':{'action':'rowcount','name':'orders','output':'all'}}]
            """);

        Assert.Equal(ExecutionStatus.Completed, run.Result.Status);
        // Distinct is expected to fold [3,'A',7] and [3,'a',7] into one row, leaving 3 of the 4.
        Assert.Equal(3, Assert.IsType<DataTableValue>(run["unique"]).Count);
        // The left join on Cust matches the lowercase "cust" column and adds Name after the order
        // columns; rows 1 and 3 get Acme, row 2 ('b') gets Bolt.
        Assert.Equal(["Id", "Cust", "Amount", "Name"], ((DataTableValue)run["joined"]!).Columns);
        // Grouping the joined rows by Name: Acme sums 10 + 7 = 17 over 2 orders, and Bolt has 5
        // over 1.
        Assert.Equal("""[{"Name":"Acme","Total":17,"Orders":2},{"Name":"Bolt","Total":5,"Orders":1}]""", ValueConverter.ToText(run["totals"]));
        // Lookup matches "CUST" and 'b' without regard to case and returns Bolt; 'Z' finds
        // nothing, so the default 'none' is used; rowcount still sees all 4 orders, since distinct
        // wrote a new table.
        Assert.Equal(("Bolt", "none", 4m), (run["found"], run["missing"], run["all"]));
        // Filtering amount > 6 keeps the rows with 10 and 7 and drops Bolt's 5.
        Assert.Equal("""[{"Id":1,"Cust":"A","Amount":10,"Name":"Acme"},{"Id":3,"Cust":"A","Amount":7,"Name":"Acme"}]""", ValueConverter.ToText(run["big"]));
    }
}
