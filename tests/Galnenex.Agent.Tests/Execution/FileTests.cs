/*
 * Runs one long task script that chains the disk commands (folder, file, csv, zip, xml, pdf, excel
 * and logtofile), each step feeding on files or variables made by the earlier ones. It then checks
 * the variables and files left behind. The "table" datatable is written both to CSV and to Excel,
 * so the two can be compared. The PDF fixture is split and merged again, and the Excel session is
 * saved, closed and reopened before it is read.
 */
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Variables;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Galnenex.Agent.Tests.Execution;

public sealed class FileTests
{
    /// <summary>A PDF with one line of text per page.</summary>
    private static void WritePdf(string path, params string[] pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pages)
            builder.AddPage(PageSize.A4).AddText(text, 12, new PdfPoint(40, 700), font);
        File.WriteAllBytes(path, builder.Build());
    }

    [Fact]
    public async Task File_folder_csv_zip_xml_pdf_excel_and_logtofile_work_on_disk()
    {
        var d = TaskRun.Folder();
        WritePdf(Path.Combine(d, "two.pdf"), "Invoice one", "Invoice two");

        // The table's "a,b" name checks CSV quoting. Writerange at A1 puts headers in row 1, so
        // row 3 column B holds Qty 3. The "records" list names its keys in different orders, but
        // E3 reads 5, so the columns follow the first record's key order (D = Name, E = Qty). The
        // XML setattribute changes only //i[2] to n=9.
        var run = await TaskRun.RunAsync($$$"""
            [{'type':'folder','params':{'action':'create','path':'{{{d}}}/in'}},
             {'type':'file','params':{'action':'write','path':'{{{d}}}/in/a.txt','content':'hello'}},
             {'type':'file','params':{'action':'append','path':'{{{d}}}/in/a.txt','content':' world'}},
             {'type':'file','params':{'action':'copy','source':'{{{d}}}/in/a.txt','destination':'{{{d}}}/in/b.txt'}},
             {'type':'file','params':{'action':'read','path':'{{{d}}}/in/b.txt','output':'text'}},
             {'type':'folder','params':{'action':'listfiles','path':'{{{d}}}/in','output':'files'}},
             {'type':'set','params':{'name':'table','type':'datatable','value':'[{\'Name\':\'a,b\',\'Qty\':2},{\'Name\':\'c\',\'Qty\':3}]'}},
             {'type':'csv','params':{'action':'write','file':'{{{d}}}/t.csv','data':'$table$'}},
             {'type':'csv','params':{'action':'read','file':'{{{d}}}/t.csv','output':'csv'}},
             {'type':'zip','params':{'action':'compress','source':'{{{d}}}/in','destination':'{{{d}}}/in.zip'}},
             {'type':'zip','params':{'action':'list','file':'{{{d}}}/in.zip','output':'entries'}},
             {'type':'zip','params':{'action':'extract','file':'{{{d}}}/in.zip','destination':'{{{d}}}/out'}},
             {'type':'xml','params':{'action':'create','session':'x','text':'<r><i n=\'1\'>a</i><i n=\'2\'>b</i></r>'}},
             {'type':'xml','params':{'action':'setattribute','session':'x','xpath':'//i[2]','attribute':'n','value':'9'}},
             {'type':'xml','params':{'action':'count','session':'x','xpath':'//i','output':'nodes'}},
             {'type':'xml','params':{'action':'getattribute','session':'x','xpath':'//i[2]','attribute':'n','output':'attr'}},
             {'type':'xml','params':{'action':'saveas','session':'x','file':'{{{d}}}/r.xml'}},
             {'type':'pdf','params':{'action':'getpagecount','file':'{{{d}}}/two.pdf','output':'pages'}},
             {'type':'pdf','params':{'action':'gettext','file':'{{{d}}}/two.pdf','pages':'2','output':'pdftext'}},
             {'type':'pdf','params':{'action':'split','file':'{{{d}}}/two.pdf','folder':'{{{d}}}/split','output':'parts'}},
             {'type':'pdf','params':{'action':'merge','files':'$parts$','destination':'{{{d}}}/merged.pdf'}},
             {'type':'pdf','params':{'action':'getpagecount','file':'{{{d}}}/merged.pdf','output':'merged'}},
             {'type':'excel','params':{'action':'open','session':'s','file':'{{{d}}}/book.xlsx','create':'true'}},
             {'type':'excel','params':{'action':'writerange','session':'s','range':'A1','data':'$table$'}},
             {'type':'excel','params':{'action':'readcell','session':'s','row':'3','col':'B','output':'cell'}},
             {'type':'excel','params':{'action':'close','session':'s','save':'true'}},
             {'type':'excel','params':{'action':'open','session':'s','file':'{{{d}}}/book.xlsx'}},
             {'type':'excel','params':{'action':'readrange','session':'s','output':'sheet'}},
             {'type':'loop','params':{'type':'excelrows','session':'s','variable':'row'},'body':[
               {'type':'logtofile','params':{'file':'{{{d}}}/log/run.txt','text':'row $row.Name$'}}]},
             {'type':'set','params':{'name':'records','type':'list','value':'[{\'Name\':\'d\'},{\'Qty\':5,\'Name\':\'e\'}]'}},
             {'type':'excel','params':{'action':'writerange','session':'s','range':'D1','data':'$records$'}},
             {'type':'excel','params':{'action':'readcell','session':'s','row':'3','col':'E','output':'qty'}}]
            """);

        Assert.Equal(ExecutionStatus.Completed, run.Result.Status);
        Assert.Equal("hello world", run["text"]);
        // Backslashes are turned into slashes so the comparison also holds for Windows paths.
        Assert.Equal([$"{d}/in/a.txt", $"{d}/in/b.txt"], ((List<object?>)run["files"]!).Select(path => ((string)path!).Replace('\\', '/')));
        // The value containing a comma is quoted, and the header row comes from the column names.
        Assert.Equal("Name,Qty\n\"a,b\",2\nc,3\n", File.ReadAllText(Path.Combine(d, "t.csv")).ReplaceLineEndings("\n"));
        // CSV read gives every cell back as text: Qty is "2", not 2.
        Assert.Equal("""[{"Name":"a,b","Qty":"2"},{"Name":"c","Qty":"3"}]""", ValueConverter.ToText(run["csv"]));
        // Sorted, because the order of entries inside the archive is not part of the check.
        // Entries keep the compressed folder's name as a prefix.
        Assert.Equal(["in/a.txt", "in/b.txt"], ((List<object?>)run["entries"]!).Order());
        // Extracting recreates the "in" folder under the destination.
        Assert.Equal("hello world", File.ReadAllText(Path.Combine(d, "out", "in", "b.txt")));
        Assert.Equal((2m, "9"), (run["nodes"], run["attr"]));
        Assert.Contains("n=\"9\"", File.ReadAllText(Path.Combine(d, "r.xml")));
        Assert.Equal((2m, "Invoice two", 2m), (run["pages"], run["pdftext"], run["merged"]));
        Assert.Equal((3m, 5m), (run["cell"], run["qty"]));
        // Unlike CSV, the reopened workbook keeps Qty as numbers.
        Assert.Equal("""[{"Name":"a,b","Qty":2},{"Name":"c","Qty":3}]""", ValueConverter.ToText(run["sheet"]));
        // Logtofile creates the missing log folder and appends one line per Excel data row.
        Assert.Equal(["row a,b", "row c"], File.ReadAllLines(Path.Combine(d, "log", "run.txt")));
    }
}
