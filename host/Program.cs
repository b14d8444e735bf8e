using System;
using System.Collections.Generic;
using System.Linq;
using Seagull.Integrations;

namespace Seagull.Integrations.Host
{
    /// <summary>
    /// Loads an integration file and runs its integrations, as the integration service does,
    /// until they end or Ctrl+C cancels them.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Seagull.Integrations.Host <integration file>");
                return 2;
            }

            IntegrationFile integrationFile;
            try
            {
                integrationFile = IntegrationFile.Load(args[0]);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            var running = Start(integrationFile, Console.Error);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                running.ForEach(integration => integration.Cancel());
            };
            foreach (var integration in running)
                Console.WriteLine("{0}: {1}", integration.Name, integration.Wait());
            return 0;
        }

        /// <summary>
        /// Runs every integration of the file with validation, each with the file's variables in
        /// its context, and returns those that started. A refusal is written with the
        /// integration's name.
        /// </summary>
        public static List<Integration> Start(IntegrationFile integrationFile, System.IO.TextWriter errors)
        {
            var running = new List<Integration>();
            foreach (var integration in integrationFile.Integrations.OfType<Integration>())
            {
                try
                {
                    integration.Run(CreateContext(integrationFile), true);
                    running.Add(integration);
                }
                catch (Exception ex)
                {
                    errors.WriteLine("{0}: {1}", integration.Name, ex.Message);
                }
            }
            return running;
        }

        /// <summary>
        /// A context that holds the file's built-in and custom variables.
        /// </summary>
        public static ActionContext CreateContext(IntegrationFile integrationFile)
        {
            var actionContext = new ActionContext();
            foreach (var variable in integrationFile.GetBuiltInVariableInfoList().Concat(integrationFile.GetCustomVariableInfoList()))
                actionContext.Variables[variable.VariableName] = variable.SampleValue;
            return actionContext;
        }
    }
}
