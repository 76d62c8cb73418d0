/*
 * Runs the offering delete task on the console session's management group and checks that the
 * offering and its extension record are both gone afterwards. ConfirmedDelete overrides the
 * confirmation, so the handler goes on without a user answering. Both objects are read before the
 * task runs, so the ObjectNotFoundException asserted at the end can only come from the deletion.
 * The task is handed a navigation node carrying the offering's keys, as a console view row holds
 * them.
 */
using System;
using System.Collections.Generic;
using Jaldania.ITSMPortal.Console.UI;
using Jaldania.ITSMPortal.Console.UI.ROWizard;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Xunit;

namespace ITSMPortal.Tests.Console
{
    public class RODeleteTaskHandlerTests : ConsoleTest
    {
        /// <summary>
        /// Extension record that the test data pairs with the OfferingDeleteTest offering; it must
        /// exist before the task runs and be gone after it.
        /// </summary>
        static readonly Guid DeleteOfferingExtension = new Guid("6a1e0c3a-0000-4000-8000-0000000002ff");

        /// <summary>The user answers Yes to the confirmation.</summary>
        class ConfirmedDelete : RODeleteTaskHandler
        {
            /// <summary>
            /// Stands for the Yes answer, so the test needs no dialog and the handler's delete path
            /// runs.
            /// </summary>
            protected override bool ConfirmDelete() => true;
        }

        /// <summary>The console runs the task on the selected offering's node: the offering and its extension record are deleted.</summary>
        [Fact]
        public void DeletesTheSelectedOfferingWithItsExtensionRecord()
        {
            var mg = Group;
            // The offering is found by its Path under the request offering class; GetData(0) takes
            // the first result of the reader.
            var offering = mg.EntityObjects.GetObjectReader<EnterpriseManagementObject>(
                new EnterpriseManagementObjectCriteria("Path = 'OfferingDeleteTest'", mg.EntityTypes.GetClass(Constants.Class_System_RequestOffering)), ObjectQueryOptions.Default).GetData(0);
            // Reading the record first means a missing record fails here, not as a false pass in
            // the asserts after the task.
            mg.EntityObjects.GetObject<EnterpriseManagementObject>(DeleteOfferingExtension, ObjectQueryOptions.Default);
            // The node holds the offering's guid under $Id$ and its Id property value under Id.
            var node = new NavigationModelNode { ["$Id$"] = offering.Id, ["Id"] = offering[null, "Id"].Value };

            // The empty task and parameter list stand for a task run with no arguments.
            new ConfirmedDelete().ExecuteCommand(new List<NavigationModelNodeBase> { node }, new NavigationModelNodeTask(), new List<string>());

            Assert.Throws<ObjectNotFoundException>(() => mg.EntityObjects.GetObject<EnterpriseManagementObject>(offering.Id, ObjectQueryOptions.Default));
            Assert.Throws<ObjectNotFoundException>(() => mg.EntityObjects.GetObject<EnterpriseManagementObject>(DeleteOfferingExtension, ObjectQueryOptions.Default));
        }
    }
}
