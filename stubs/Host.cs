// Stand-in for the host program, which can't be had here: it loads the plug-ins named on the
// command line as the host does, then plays the host's part from standard input (see README).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Act.Framework.Contacts;
using Act.Framework.Opportunities;
using Act.UI;

namespace ActStub
{
    public static class Host
    {
        public static void Main(string[] pluginPaths)
        {
            var app = new ActApplication();
            List<IPlugin> plugins = pluginPaths
                .SelectMany(path => Assembly.LoadFrom(path).GetExportedTypes())
                .Where(type => type.IsClass && !type.IsAbstract && typeof(IPlugin).IsAssignableFrom(type))
                .Select(type => (IPlugin)Activator.CreateInstance(type))
                .ToList();
            foreach (IPlugin plugin in plugins)
                plugin.OnLoad(app);

            var opportunities = new Dictionary<string, Opportunity>();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                var contacts = new ContactList(words.Skip(2).Select(app.ActFramework.Contacts.GetContact));
                switch (words[0])
                {
                    case "opportunity":
                        opportunities[words[1]] = new Opportunity(words[1], contacts);
                        break;
                    case "logon":
                        app.Logon();
                        break;
                    case "history":
                        OpportunityList opps = words[1] == "-"
                            ? null
                            : new OpportunityList(words[1].Split(',').Select(name => opportunities[name]));
                        var history = app.ActFramework.Histories.CreateHistory(opps, contacts);
                        history.Update();
                        Console.WriteLine($"history {app.ActFramework.Histories.Count}: " + (history.ContactList?.Count > 0
                            ? string.Join(", ", history.ContactList.Select(c => c.FullName))
                            : "no contacts"));
                        break;
                    default:
                        Console.Error.WriteLine("unknown command: " + words[0]);
                        break;
                }
            }
            foreach (IPlugin plugin in plugins)
                plugin.OnUnLoad();
        }
    }
}
