// A stand-in for SQL Server, for trying and testing the config program. It is not a database.
// This file keeps the in-memory state (databases, 'clr enabled', TRUSTWORTHY, assemblies and CLR
// modules) and runs the few statements the config program sends, matched by regular
// expressions, with the checks SQL Server makes on them. Names compare case-insensitively, as
// under SQL Server's default collation; CLR class and method names compare exactly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// An error as SQL Server would raise it. It ends the batch and goes back with class 16.
    /// </summary>
    class SqlError : Exception
    {
        public readonly int Number;

        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }
    }

    class Database
    {
        public string Name;
        public bool Trustworthy;
        public Dictionary<string, Assembly> Assemblies = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Module> Modules = new Dictionary<string, Module>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A CLR module: type PC (procedure) or FS (scalar function), and its assembly.</summary>
    class Module
    {
        public string Type;
        public string Assembly;
    }

    class Catalog
    {
        /// <summary>
        /// Only bracketed and bare names match. A double-quoted identifier, which SQL Server reads
        /// as a name under QUOTED_IDENTIFIER ON, leaves the statement unhandled, and only the first
        /// part of a schema-qualified name such as dbo.x is read.
        /// </summary>
        const string Id = @"(?:\[(?:[^\]]|\]\])+\]|[A-Za-z_#][\w#@$]*)";
        const string ExternalName = @"\s*(?:WITH\s+EXECUTE\s+AS\s+CALLER\s+)?AS\s+EXTERNAL\s+NAME\s+(?<asm>{id})\s*\.\s*(?<cls>{id})\s*\.\s*(?<method>{id})\s*;?\s*\z";

        static readonly Regex Comments = new Regex(@"\[(?:[^\]]|\]\])*\]|'(?:[^']|'')*'|--[^\r\n]*");
        static readonly Regex CreateProcedure = Make(@"CREATE\s+PROC(?:EDURE)?\s+(?<name>{id})(?<params>.*?)" + ExternalName);
        static readonly Regex CreateFunction = Make(@"CREATE\s+FUNCTION\s+(?<name>{id})\s*\((?<params>.*?)\)\s*RETURNS\s+.+?" + ExternalName);

        readonly object sync = new object();
        readonly Dictionary<string, Database> databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
        readonly List<(Regex Pattern, Func<Session, Match, Reply, string> Run)> statements;
        readonly string login;
        readonly string password;
        int clrConfigured;
        int clrRunning;

        public Catalog(string login, string password, IEnumerable<string> names)
        {
            this.login = login;
            this.password = password;
            foreach (string name in new[] { "master" }.Concat(names))
            {
                databases[name] = new Database { Name = name };
            }
            statements = new List<(Regex, Func<Session, Match, Reply, string>)>
            {
                (Make(@"(?:EXEC(?:UTE)?\s+)?(?:sys\.)?sp_configure\s+N?'(?<option>(?:[^']|'')*)'\s*,\s*(?:N?'(?<value>[^']*)'|(?<value>\d+))"), Configure),
                (Make(@"RECONFIGURE(?:\s+WITH\s+OVERRIDE)?\b"), Reconfigure),
                (Make(@"ALTER\s+DATABASE\s+(?<name>{id})\s+SET\s+TRUSTWORTHY\s+(?<on>ON|OFF)\b"), AlterDatabase),
                (Make(@"SELECT\s+SYSTEM_USER(?:\s+AS\s+(?<column>{id}))?"), SelectUser),
                (Make(@"USE\s+(?<name>{id})"), Use),
                (Make(@"(?:IF\s+EXISTS\s*\(\s*SELECT\s+\*\s+FROM\s+sys\.(?<table>objects|assemblies)\s+WHERE\s+name\s*=\s*N?'(?<exists>(?:[^']|'')*)'"
                    + @"(?:\s+AND\s+type\s*=\s*N?'(?<type>[^']*)')?\s*\)\s*)?DROP\s+(?<kind>PROCEDURE|PROC|FUNCTION|ASSEMBLY)\s+(?<name>{id})"), DropObject),
                (Make(@"CREATE\s+ASSEMBLY\s+(?<name>{id})\s+(?:AUTHORIZATION\s+{id}\s+)?FROM\s+N?'(?<path>(?:[^']|'')*)'(?:\s*WITH\s+PERMISSION_SET\s*=\s*(?<set>SAFE|EXTERNAL_ACCESS|UNSAFE)\b)?"), CreateAssembly),
                (CreateProcedure, (s, m, r) => CreateModule(s, m, false)),
                (CreateFunction, (s, m, r) => CreateModule(s, m, true)),
            };
            // Assemblies loaded here find the ones they reference among the registered assemblies.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string wanted = new AssemblyName(e.Name).Name;
                lock (sync)
                {
                    return databases.Values.SelectMany(d => d.Assemblies.Values)
                        .FirstOrDefault(a => a.GetName().Name.Equals(wanted, StringComparison.OrdinalIgnoreCase));
                }
            };
        }

        static Regex Make(string pattern)
        {
            return new Regex(@"\G" + pattern.Replace("{id}", Id), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }

        /// <summary>[a]]b] becomes a]b; a bare name stays as it is.</summary>
        static string Name(Group group)
        {
            string text = group.Value;
            return text.StartsWith("[") ? text.Substring(1, text.Length - 2).Replace("]]", "]") : text;
        }

        static string Literal(Group group)
        {
            return group.Value.Replace("''", "'");
        }

        /// <summary>The database's name as created, or null when there is none.</summary>
        public string DatabaseName(string name)
        {
            Database db;
            lock (sync)
            {
                return databases.TryGetValue(name, out db) ? db.Name : null;
            }
        }

        public bool CheckLogin(string user, string pass)
        {
            return user.Equals(login, StringComparison.OrdinalIgnoreCase) && pass == password;
        }

        /// <summary>
        /// Runs the batch's statements in order, printing each with its outcome. The first error
        /// is written to the reply and ends the batch; the result says whether all succeeded.
        /// </summary>
        public bool RunBatch(Session session, string sql, Reply reply)
        {
            string text = Comments.Replace(sql, m => m.Value.StartsWith("--") ? "" : m.Value);
            int pos = 0;
            int counted = 0;
            bool first = true;
            while (true)
            {
                while (pos < text.Length && (char.IsWhiteSpace(text[pos]) || text[pos] == ';'))
                {
                    pos++;
                }
                if (pos >= text.Length)
                {
                    return true;
                }
                int start = pos;
                string prefix = "[" + session.Id + " " + session.Database + "] ";
                reply.Line += text.Substring(counted, pos - counted).Count(c => c == '\n');
                counted = pos;
                try
                {
                    string outcome;
                    lock (sync)
                    {
                        outcome = RunStatement(session, text, ref pos, first, reply);
                    }
                    Console.WriteLine(prefix + Shown(text, start, pos) + "\n    -> " + outcome);
                }
                catch (Exception e)
                {
                    SqlError error = e as SqlError ?? new SqlError(50000, "The SQL Server stand-in failed on this statement: " + e.Message);
                    Console.WriteLine(prefix + Shown(text, start, pos) + "\n    -> ERROR " + error.Number + ": " + error.Message);
                    reply.Message(true, error.Number, 16, error.Message);
                    return false;
                }
                first = false;
            }
        }

        static string Shown(string text, int start, int end)
        {
            return Regex.Replace(text.Substring(start, end - start).Trim(), @"\s+", " ");
        }

        string RunStatement(Session session, string text, ref int pos, bool first, Reply reply)
        {
            foreach (var statement in statements)
            {
                Match m = statement.Pattern.Match(text, pos);
                if (m.Success)
                {
                    pos += m.Length;
                    if (!first && (statement.Pattern == CreateProcedure || statement.Pattern == CreateFunction))
                    {
                        string what = statement.Pattern == CreateProcedure ? "CREATE/ALTER PROCEDURE" : "CREATE FUNCTION";
                        throw new SqlError(111, "'" + what + "' must be the first statement in a query batch.");
                    }
                    return statement.Run(session, m, reply);
                }
            }
            int end = text.IndexOfAny(new[] { ';', '\n' }, pos);
            int start = pos;
            pos = end < 0 ? text.Length : end;
            throw new SqlError(50000, "The SQL Server stand-in does not handle this statement: " + Shown(text, start, pos));
        }

        string Configure(Session session, Match m, Reply reply)
        {
            string option = Literal(m.Groups["option"]).Trim();
            string value = m.Groups["value"].Value.Trim();
            if (!option.Equals("clr enabled", StringComparison.OrdinalIgnoreCase))
            {
                // Every option but 'clr enabled' raises 15123 here, even ones SQL Server has, such
                // as 'show advanced options'.
                throw new SqlError(15123, "The configuration option '" + option + "' does not exist, or it may be an advanced option.");
            }
            if (value != "0" && value != "1")
            {
                throw new SqlError(15129, "'" + value + "' is not a valid value for configuration option 'clr enabled'.");
            }
            string text = "Configuration option 'clr enabled' changed from " + clrConfigured + " to " + value + ". Run the RECONFIGURE statement to install.";
            clrConfigured = int.Parse(value);
            reply.Message(false, 15457, 0, text);
            return text;
        }

        string Reconfigure(Session session, Match m, Reply reply)
        {
            clrRunning = clrConfigured;
            return "ok: 'clr enabled' is now " + clrRunning;
        }

        string AlterDatabase(Session session, Match m, Reply reply)
        {
            string name = Name(m.Groups["name"]);
            Database db;
            if (!databases.TryGetValue(name, out db))
            {
                throw new SqlError(5011, "User does not have permission to alter database '" + name + "', the database does not exist, or the database is not in a state that allows access checks.");
            }
            if (db.Name == "master")
            {
                throw new SqlError(5058, "Option 'TRUSTWORTHY' cannot be set in database 'master'.");
            }
            db.Trustworthy = m.Groups["on"].Value.Equals("ON", StringComparison.OrdinalIgnoreCase);
            return "ok: [" + db.Name + "] TRUSTWORTHY " + (db.Trustworthy ? "ON" : "OFF");
        }

        string SelectUser(Session session, Match m, Reply reply)
        {
            reply.SingleValue(m.Groups["column"].Success ? Name(m.Groups["column"]) : "", login);
            return "one row: " + login;
        }

        string Use(Session session, Match m, Reply reply)
        {
            string name = Name(m.Groups["name"]);
            Database db;
            if (!databases.TryGetValue(name, out db))
            {
                throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            }
            session.Database = db.Name;
            return "ok: now in [" + db.Name + "]";
        }

        /// <summary>
        /// DROP PROCEDURE, FUNCTION or ASSEMBLY, possibly after IF EXISTS (SELECT * FROM
        /// sys.objects or sys.assemblies WHERE name = ... [AND type = ...]).
        /// </summary>
        string DropObject(Session session, Match m, Reply reply)
        {
            Database db = databases[session.Database];
            string name = Name(m.Groups["name"]);
            string kind = m.Groups["kind"].Value.ToUpperInvariant();
            string exists = Literal(m.Groups["exists"]);
            Group type = m.Groups["type"];
            Module module;
            bool found = m.Groups["table"].Value.Equals("assemblies", StringComparison.OrdinalIgnoreCase)
                ? db.Assemblies.ContainsKey(exists)
                : db.Modules.TryGetValue(exists, out module) && (!type.Success || module.Type.Equals(type.Value.Trim(), StringComparison.OrdinalIgnoreCase));
            if (m.Groups["exists"].Success && !found)
            {
                return "skipped: no such object";
            }
            if (kind == "ASSEMBLY")
            {
                Assembly assembly;
                if (!db.Assemblies.TryGetValue(name, out assembly))
                {
                    throw new SqlError(3701, "Cannot drop the assembly '" + name + "', because it does not exist or you do not have permission.");
                }
                string user = db.Modules.Keys.FirstOrDefault(x => db.Modules[x].Assembly.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (user != null)
                {
                    throw new SqlError(6590, "Cannot drop assembly '" + name + "' because it is referenced by object '" + user + "'.");
                }
                string clrName = assembly.GetName().Name;
                string other = db.Assemblies.Keys.FirstOrDefault(x => db.Assemblies[x] != assembly
                    && db.Assemblies[x].GetReferencedAssemblies().Any(r => r.Name.Equals(clrName, StringComparison.OrdinalIgnoreCase)));
                if (other != null)
                {
                    throw new SqlError(6590, "DROP ASSEMBLY failed because '" + name + "' is referenced by assembly '" + other + "'.");
                }
                db.Assemblies.Remove(name);
                return "ok: assembly dropped";
            }
            if (!db.Modules.TryGetValue(name, out module) || module.Type != (kind == "FUNCTION" ? "FS" : "PC"))
            {
                throw new SqlError(3701, "Cannot drop the " + (kind == "FUNCTION" ? "function" : "procedure") + " '" + name + "', because it does not exist or you do not have permission.");
            }
            db.Modules.Remove(name);
            return "ok: dropped";
        }

        string CreateAssembly(Session session, Match m, Reply reply)
        {
            Database db = databases[session.Database];
            string name = Name(m.Groups["name"]);
            string given = Literal(m.Groups["path"]);
            // This process opens the file, with backslashes turned into slashes so a Windows-style
            // path also opens on Unix. SQL Server opens the path from the server, and it also
            // accepts the assembly's bits as a binary literal, which this pattern does not.
            string path = given.Replace('\\', '/');
            string set = m.Groups["set"].Success ? m.Groups["set"].Value.ToUpperInvariant() : "SAFE";
            if (db.Assemblies.ContainsKey(name))
            {
                throw new SqlError(6246, "Assembly '" + name + "' already exists in database '" + db.Name + "'.");
            }
            if (!File.Exists(path))
            {
                throw new SqlError(6501, "CREATE ASSEMBLY failed because it could not open the physical file '" + given + "': 2(The system cannot find the file specified.).");
            }
            Assembly loaded;
            try
            {
                loaded = Assembly.Load(File.ReadAllBytes(path));
            }
            catch (BadImageFormatException)
            {
                throw new SqlError(6544, "CREATE ASSEMBLY for assembly '" + name + "' failed because assembly '" + name + "' is malformed or not a pure .NET assembly.");
            }
            // TRUSTWORTHY alone decides here: the owner is taken to hold the permission. A
            // signature with a matching login, which SQL Server also accepts as its message says,
            // is not looked at.
            if (set != "SAFE" && !db.Trustworthy)
            {
                throw new SqlError(10327, "CREATE ASSEMBLY for assembly '" + name + "' failed because assembly '" + name + "' is not authorized for PERMISSION_SET = " + set
                    + ". The assembly is authorized when either of the following is true: the database owner (DBO) has " + set
                    + " ASSEMBLY permission and the database has the TRUSTWORTHY database property on; or the assembly is signed with a certificate or an asymmetric key that has a corresponding login with "
                    + set + " ASSEMBLY permission.");
            }
            // Framework assemblies count as present; any other reference must be registered here
            // first. (SQL Server would also try the referring file's folder; this does not.)
            foreach (AssemblyName reference in loaded.GetReferencedAssemblies())
            {
                string refName = reference.Name;
                bool framework = refName == "mscorlib" || refName == "netstandard" || refName.StartsWith("System") || refName.StartsWith("Microsoft.");
                if (!framework && !db.Assemblies.Values.Any(a => a.GetName().Name.Equals(refName, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new SqlError(10301, "Assembly '" + name + "' references assembly '" + reference.FullName.ToLowerInvariant()
                        + "', which is not present in the current database. Please load the referenced assembly into the current database and retry your request.");
                }
            }
            db.Assemblies[name] = loaded;
            return "ok: registered " + loaded.FullName + " from " + path + " (" + set + ")";
        }

        /// <summary>
        /// CREATE PROCEDURE or CREATE FUNCTION ... EXTERNAL NAME [assembly].[class].[method]: the
        /// class must be public in an assembly of this database, and the method public static
        /// with as many parameters as declared, the OUTPUT ones (and only those) by reference.
        /// </summary>
        string CreateModule(Session session, Match m, bool function)
        {
            Database db = databases[session.Database];
            string name = Name(m.Groups["name"]);
            string asmName = Name(m.Groups["asm"]);
            string className = Name(m.Groups["cls"]);
            string methodName = Name(m.Groups["method"]);
            string what = function ? "CREATE FUNCTION" : "CREATE PROCEDURE";
            if (db.Modules.ContainsKey(name))
            {
                throw new SqlError(2714, "There is already an object named '" + name + "' in the database.");
            }
            // The declared parameters, e.g. "@id [bigint], @xml [xml] OUTPUT".
            string declared = m.Groups["params"].Value.Trim();
            string[] parameters = declared.Length == 0 ? new string[0] : Regex.Split(declared, @",(?=\s*@)");
            Assembly assembly;
            if (!db.Assemblies.TryGetValue(asmName, out assembly))
            {
                throw new SqlError(6528, "Assembly '" + asmName + "' was not found in the SQL catalog of database '" + db.Name + "'.");
            }
            Type type = assembly.GetType(className, false);
            if (type == null || !(type.IsPublic || type.IsNestedPublic))
            {
                throw new SqlError(6505, "Could not find Type '" + className + "' in assembly '" + asmName + "'.");
            }
            MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(x => x.Name == methodName).ToArray();
            if (methods.Length == 0)
            {
                throw new SqlError(6506, "Could not find method '" + methodName + "' for type '" + className + "' in assembly '" + asmName + "'");
            }
            MethodInfo method = methods.FirstOrDefault(x => x.GetParameters().Length == parameters.Length);
            if (method == null)
            {
                throw new SqlError(6550, what + " failed because parameter counts do not match.");
            }
            ParameterInfo[] clrParameters = method.GetParameters();
            for (int i = 0; i < parameters.Length; i++)
            {
                // Only OUTPUT is compared with by-reference. SQL Server also checks each T-SQL
                // type against the CLR parameter type, and a function's RETURNS type against the
                // method's, which this does not.
                if (Regex.IsMatch(parameters[i], @"\bOUT(PUT)?\b", RegexOptions.IgnoreCase) != clrParameters[i].ParameterType.IsByRef)
                {
                    throw new SqlError(6552, what + " for \"" + name + "\" failed because T-SQL and CLR types for parameter \"" + Regex.Match(parameters[i], @"@\w+").Value + "\" do not match.");
                }
            }
            db.Modules[name] = new Module { Type = function ? "FS" : "PC", Assembly = asmName };
            return "ok: " + (function ? "function" : "procedure") + " -> " + className + "." + methodName + " with " + parameters.Length + " parameter(s)";
        }
    }
}
