/*
 * TFS versions with Description text, each valued at its year, so zero names none; TFS2017 covers
 * later ones too.
 */
using System.ComponentModel;

namespace Continua.Modules.Builds.Repositories {
    public enum TFSVersion {
        [Description("TFS 2008")] TFS2008 = 2008,
        [Description("TFS 2010")] TFS2010 = 2010,
        [Description("TFS 2012")] TFS2012 = 2012,
        [Description("TFS 2013")] TFS2013 = 2013,
        [Description("TFS 2015")] TFS2015 = 2015,
        [Description("TFS 2017 or later")] TFS2017 = 2017
    }
}
