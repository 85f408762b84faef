/*
 * Runs one public method of a class in the library that holds Sys, as a request would, and prints
 * its result. Main signs in the user named by five appSettings keys inside a bare HttpContext.
 * Call then picks the single exported type whose name matches and chooses an overload by its count
 * of non-out parameters. It converts each text argument through Argument, with ReadCsv and
 * SplitCsv for sheets, and renders the return and out values with Show. The exit code is 2 for too
 * few arguments, 1 for an exception and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Xml;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.MIS.Bll.WM;
using Solvarix.SyncPlant.WorkFlow.Activities;

/// <summary>
/// The host's part: one request context, the configured user signed in, the named public method
/// of the named class called with arguments made from the command line, and its result printed.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: wm CLASS METHOD [ARG...]  (ARG: a .xml request, a .csv sheet, a RouteArgs .xml, or a value)");
            return 2;
        }
        string[] user = new[] { "UserGuid", "UserId", "PersonName", "Username", "OrgGuid" }.Select(k => ConfigurationManager.AppSettings[k]).ToArray();
        // The context must exist before SignIn, which stores the user in
        // HttpContext.Current.Items; Login reads the user back from the same Items for the rest of
        // the run.
        HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
        Login.SignIn(user[0], user[1], user[2], user[3], user[4]);
        try
        {
            // The text is printed even when it carries an OperateResult error, so a refused
            // operation still exits with 0; only an exception gives 1.
            Console.WriteLine(Call(args[0], args[1], args.Skip(2).ToArray()));
            return 0;
        }
        catch (Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            // Reflection wraps an exception from the invoked method in TargetInvocationException,
            // so the loop above reports the innermost message, not the wrapper's. Errors go to
            // standard output, next to normal results.
            Console.WriteLine("ERROR: " + ex.Message);
            return 1;
        }
    }

    /// <summary>Calls CLASS.METHOD (static, or on a new instance; also an interface member) and returns what it printed.</summary>
    public static string Call(string className, string methodName, params string[] args)
    {
        // A class matches when its full name ends with a dot and the given name, so Material
        // matches a type ending in .BaseData.Material but not one named StockMaterial. A nested
        // class, whose full name has a plus sign, never matches.
        Type[] types = typeof(Sys).Assembly.GetExportedTypes().Where(t => t.FullName.EndsWith("." + className)).ToArray();
        if (types.Length != 1)
            throw new ArgumentException(types.Length == 0 ? "no class " + className : "say which: " + string.Join(", ", types.Select(t => t.FullName)));
        // Interface members too: the workflow engine calls IBizForm / IRouteHandle members that a bill may implement explicitly.
        foreach (MethodInfo method in types[0].GetMethods().Concat(types[0].GetInterfaces().SelectMany(i => i.GetMethods())).Where(m => m.Name == methodName))
        {
            ParameterInfo[] parameters = method.GetParameters();
            // Out parameters are left out of the count, so Import(string, int, DataTable, out
            // string) takes three arguments. The first method with the right name and count is
            // used, and a conversion error in Argument ends the call rather than trying the next
            // overload.
            if (parameters.Count(p => !p.IsOut) != args.Length) continue;
            object[] values = new object[parameters.Length];
            int next = 0;
            for (int i = 0; i < parameters.Length; i++)
                if (!parameters[i].IsOut) values[i] = Argument(parameters[i].ParameterType, args[next++]);
            // Instance methods, interface members included, run on a new instance made by the
            // public parameterless constructor.
            object target = method.IsStatic ? null : Activator.CreateInstance(types[0]);
            string text = Show(method.Invoke(target, values));
            for (int i = 0; i < parameters.Length; i++)
                if (parameters[i].IsOut) text += Environment.NewLine + parameters[i].Name + ": " + Show(values[i]);
            return text;
        }
        throw new ArgumentException("no method " + methodName + " of " + types[0].FullName + " takes " + args.Length + " argument(s)");
    }

    private static object Argument(Type type, string arg)
    {
        if (type == typeof(XmlDocument) || type == typeof(XmlNode))
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(arg);
            return doc;
        }
        if (type == typeof(DataTable)) return ReadCsv(arg);
        if (type == typeof(RouteArgs))
        {
            RouteArgs routeArgs = new RouteArgs();
            XmlDocument doc = new XmlDocument();
            doc.Load(arg);
            // Each child element sets the RouteArgs property of the same name to its text; an
            // element that names no property ends in an exception, since GetProperty then returns
            // null.
            foreach (XmlNode node in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                typeof(RouteArgs).GetProperty(node.Name).SetValue(routeArgs, node.InnerText);
            return routeArgs;
        }
        if (type.IsEnum) return Enum.Parse(type, arg);
        // IBizForm.Save(string) takes the request's XML text.
        if (type == typeof(string) && arg.EndsWith(".xml") && File.Exists(arg)) return File.ReadAllText(arg);
        // A Nullable parameter converts to its underlying type, so int? gets an int. The invariant
        // culture reads 1.5 with a point. No argument text yields null.
        return Convert.ChangeType(arg, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
    }

    /// <summary>A sheet saved as CSV: the first row names the columns; an empty cell reads as DBNull, as from a sheet.</summary>
    private static DataTable ReadCsv(string path)
    {
        DataTable table = new DataTable();
        // Blank lines are dropped first, so the header is the first non-blank line, and a file
        // with none throws at lines[0]. Each physical line is one record, so a quoted field cannot
        // span lines.
        string[] lines = File.ReadAllLines(path).Where(l => l.Trim() != "").ToArray();
        foreach (string name in SplitCsv(lines[0])) table.Columns.Add(name);
        // A record with more fields than columns makes Rows.Add throw; one with fewer leaves the
        // remaining cells at their default.
        foreach (string line in lines.Skip(1)) table.Rows.Add(SplitCsv(line).Select(f => f == "" ? DBNull.Value : (object)f).ToArray());
        return table;
    }

    private static List<string> SplitCsv(string line)
    {
        List<string> fields = new List<string>();
        string field = "";
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            // Inside quotes, a doubled quote gives one literal quote and skips the second; any
            // other quote only toggles quoting and is dropped. Traced on a,"b,c","d""e", the
            // fields are a, then b,c, then d"e.
            if (c == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"') { field += c; i++; }
            else if (c == '"') quoted = !quoted;
            else if (c == ',' && !quoted) { fields.Add(field); field = ""; }
            else field += c;
        }
        // The last field is added after the loop, so an empty line gives one empty field and a
        // trailing comma gives an empty last field.
        fields.Add(field);
        return fields;
    }

    private static string Show(object value)
    {
        OperateResult result = value as OperateResult;
        if (result == null)
            return value is DataSet ? DataSetCast.DataSetToXml((DataSet)value) : Convert.ToString(value ?? "(null)", CultureInfo.InvariantCulture);
        if (!string.IsNullOrEmpty(result.ERROR)) return "ERROR: " + result.ERROR;
        List<string> lines = new List<string>();
        if (result.XML != null) lines.Add(result.XML);
        if (result.GUID != null) lines.Add("GUID: " + result.GUID);
        if (result.CUSTOMERINFO != null) lines.Add("CUSTOMERINFO: " + result.CUSTOMERINFO);
        if (result.CUSTOMERINFO1 != null) lines.Add("CUSTOMERINFO1: " + result.CUSTOMERINFO1);
        if (result.UPDATESTAMP != null) lines.Add("UPDATESTAMP: " + result.UPDATESTAMP);
        // A result with no error and no fields set, as from a Delete, prints OK.
        return lines.Count == 0 ? "OK" : string.Join(Environment.NewLine, lines);
    }
}
