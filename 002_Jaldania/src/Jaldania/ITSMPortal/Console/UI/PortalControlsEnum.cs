/*
 * Names the kinds of portal input controls. UNKNOWN is listed first, so it is the zero default.
 */
using System;
using System.Collections.Generic;

namespace Jaldania.ITSMPortal.Console.UI
{
    enum PortalControlsEnum
    {
        UNKNOWN,
        Boolean,
        DateTime,
        Double,
        FileAttachment,
        InlineList,
        InstancePicker,
        Integer,
        List,
        String,
        ExternalQuery
    }
}
