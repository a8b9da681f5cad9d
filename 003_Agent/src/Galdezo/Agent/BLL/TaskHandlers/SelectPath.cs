/*
 * Asks the user host to show a file, folder or icon chooser, then returns the chosen value under
 * the key path after variable resolution. The constructor only stores the options; Execute throws
 * an AgentException when no user host is available. Each chooser uses only some options: File
 * takes title, filter, followLinks and expandPackages; Path takes title and create; Icon takes
 * title and filter.
 */
using System.Collections.Generic;

using Galdezo.Agent.Shared;
using Galdezo.Logger;



namespace Galdezo.Agent.BLL.TaskHandlers
{

    /// <summary>
    /// Select path on system
    /// </summary>
    public sealed class SelectPath : Task
    {

        private readonly SelectPathType _type;

        private readonly string? _title;

        private readonly string? _filter;

        private readonly bool _create;

        private readonly bool _followLinks;

        private readonly bool _expandPackages;




        public SelectPath(
            ExecuteContext context,
            SelectPathType type,
            string? title = null,
            string? filter = null,
            bool create = false,
            bool followLinks = true,
            bool expandPackages = false
        )
        :
        base( context )
        {

            _type = type;
            _title = title;
            _filter = filter;
            _create = create;
            _followLinks = followLinks;
            _expandPackages = expandPackages;

        }



        protected override Dictionary<string, object>? Execute()
        {

            var ccx = EnvironmentContextToken.Get( Context );

            if ( ccx?.UserHost is null )
            {

                LogManager.Write( LogLevel.Debug, "Galdezo User Manager not available" );

                throw new AgentException( AgentErrorCode.UnexpectedError, "Galdezo User Agent not available" );

            }

            // Any other type gives null.
            var value = _type switch
            {

                SelectPathType.File => ccx.UserHost?.SelectFile( ccx.Process, _title, _filter, _followLinks, _expandPackages ),
                SelectPathType.Path => ccx.UserHost?.SelectPath( ccx.Process, _title, _create ),
                SelectPathType.Icon => ccx.UserHost?.SelectIcon( ccx.Process, _title, _filter ),
                _ => null

            };

            // Folder results get a trailing separator, e.g. C:\Data becomes C:\Data\ on Windows;
            // null, empty or already terminated values are left as they are.
            if ( _type == SelectPathType.Path && !string.IsNullOrEmpty( value ) && !System.IO.Path.EndsInDirectorySeparator( value ) )
            {

                value = $"{value}{System.IO.Path.DirectorySeparatorChar}";

            } // if

            // Variables are resolved in the chosen value before it is returned.
            return new Dictionary<string, object>
            {

                { "path", Context.Variables.Resolve( value )! }

            };

        }

    } // SelectPath

} // Galdezo.Agent.BLL.TaskHandlers
