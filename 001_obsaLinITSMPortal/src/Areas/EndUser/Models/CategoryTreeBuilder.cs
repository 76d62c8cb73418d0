/*
 * Groups objects into a tree of category nodes by the enumeration in each object's "Category"
 * property, rooted under a given enumeration id. Each LoadCategoryTree overload fills one flat
 * dictionary of nodes keyed by enumeration id, adding nodes for ancestors it has not seen yet, and
 * appends each wrapped object to its category node's item list under propertyName.
 * BuildCategoryTree then recursively nests the nodes by ParentId into their "Categories" lists. It
 * also sorts items by Title and each level of categories by Ordinal.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Shared.EMO;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace obsaLin.ITSMPortal.Areas.EndUser.Models
{
    class CategoryTreeBuilder
    {
        string propertyName;
        Guid rootCategoryEnumId;

        public CategoryTreeBuilder(string propertyName, Guid rootCategoryEnumId) {
            this.propertyName = propertyName;
            this.rootCategoryEnumId = rootCategoryEnumId;
        }

        public List<EMObject> LoadCategoryTree(IEnumerable<EnterpriseManagementObject> emolist, EMOWraper wraper) {
            using (new Tracer()) {
                //Categories will be transformed to EMObjects and sorted into the retList, this will be returned
                List<EMObject> retList = new List<EMObject>();
                // Every category node lives here flat until BuildCategoryTree links them, so
                // ancestors shared by many objects are created only once.
                Dictionary<Guid, EMObject> categoriesList = new Dictionary<Guid, EMObject>();

                foreach (EnterpriseManagementObject curEMO in emolist) {
                    ManagementPackEnumeration curCategory = curEMO[null, "Category"].Value as ManagementPackEnumeration;
                    if (curCategory != null) {
                        if (!categoriesList.ContainsKey(curCategory.Id)) {
                            EMObject newCategory = CreateNewCategoryObject(curCategory);
                            ManagementPackEnumeration parentCategory = curCategory;
                            // Climbs until it reaches the root or an ancestor already in the
                            // dictionary. Example: with C under B under A under the root and an
                            // empty dictionary, this adds B and then A, and C is added after the
                            // loop. A later object in D, a sibling of C, adds only D.
                            while (parentCategory.Parent.Id != rootCategoryEnumId && !categoriesList.ContainsKey(parentCategory.Parent.Id)) {
                                parentCategory = parentCategory.Parent.GetElement();
                                categoriesList.Add(parentCategory.Id, CreateNewCategoryObject(parentCategory));
                            }
                            // The current category is added only after the loop, because the loop
                            // checks only its ancestors.
                            categoriesList.Add(curCategory.Id, newCategory);
                        }
                        ((List<EMObject>)categoriesList[curCategory.Id][propertyName]).Add(wraper.WrapObject(curEMO));
                    }
                }

                // Starting from the root id pulls in the top-level categories first, and recursion
                // nests the rest beneath them.
                BuildCategoryTree(categoriesList.Values, rootCategoryEnumId, retList);

                return retList;
            }
        }
        /// <summary>
        /// Same algorithm as the object overload; projections are read through their Object and
        /// wrapped with the type projection tp.
        /// </summary>
        public List<EMObject> LoadCategoryTree(IEnumerable<EnterpriseManagementObjectProjection> emolist, EMOWraper wraper, ManagementPackTypeProjection tp) {
            using (new Tracer()) {
                //Categories will be transformed to EMObjects and sorted into the retList, this will be returned
                List<EMObject> retList = new List<EMObject>();
                Dictionary<Guid, EMObject> categoriesList = new Dictionary<Guid, EMObject>();

                foreach (EnterpriseManagementObjectProjection curEMO in emolist) {
                    ManagementPackEnumeration curCategory = curEMO.Object[null, "Category"].Value as ManagementPackEnumeration;
                    if (curCategory != null) {
                        if (!categoriesList.ContainsKey(curCategory.Id)) {
                            EMObject newCategory = CreateNewCategoryObject(curCategory);
                            ManagementPackEnumeration parentCategory = curCategory;
                            while (parentCategory.Parent.Id != rootCategoryEnumId && !categoriesList.ContainsKey(parentCategory.Parent.Id)) {
                                parentCategory = parentCategory.Parent.GetElement();
                                categoriesList.Add(parentCategory.Id, CreateNewCategoryObject(parentCategory));
                            }
                            categoriesList.Add(curCategory.Id, newCategory);
                        }
                        ((List<EMObject>)categoriesList[curCategory.Id][propertyName]).Add(wraper.WrapObject(curEMO, tp));
                    }
                }

                BuildCategoryTree(categoriesList.Values, rootCategoryEnumId, retList);

                return retList;
            }
        }

        /// <summary>
        /// The item list is keyed by propertyName, so nodes match whatever list the caller names.
        /// ParentId and Id drive the nesting in BuildCategoryTree.
        /// </summary>
        private EMObject CreateNewCategoryObject(ManagementPackEnumeration curCategory) {
            EMObject retObj = new EMObject();
            retObj.Add("ParentId", curCategory.Parent.Id);
            retObj.Add("Id", curCategory.Id);
            retObj.Add("Categories", new List<EMObject>());      //Subcategories will be put in here
            retObj.Add(propertyName, new List<EMObject>());       //RequestOfferings and Services will be put in here
            retObj.Add("DisplayName", curCategory.DisplayName);
            // A missing ordinal counts as 0, so such categories sort ahead of ones with positive
            // ordinals.
            retObj.Add("Ordinal", curCategory.Ordinal.HasValue ? curCategory.Ordinal.Value : 0);

            return retObj;
        }

        /// <summary>
        /// Each call scans every node for children of parentCategoryEnumId, so the whole build
        /// takes time quadratic in the number of categories.
        /// </summary>
        private void BuildCategoryTree(Dictionary<Guid, EMObject>.ValueCollection categoriesList, Guid parentCategoryEnumId, List<EMObject> retList) {

            // A child's item list is sorted by Title, and its subcategories are sorted only after
            // the recursive call has filled them.
            foreach (EMObject category in categoriesList.Where(catPair => (Guid)catPair["ParentId"] == parentCategoryEnumId)) {
                ((List<EMObject>)category[propertyName]).Sort(new EMObjectComparer("Title"));
                retList.Add(category);
                BuildCategoryTree(categoriesList, (Guid)category["Id"], (List<EMObject>)category["Categories"]);
                ((List<EMObject>)category["Categories"]).Sort(new EMObjectComparer("Ordinal", typeof(double)));
            }

            // Sorting after the loop orders this level by Ordinal as a double, no matter what
            // order the dictionary yielded the nodes in.
            retList.Sort(new EMObjectComparer("Ordinal", typeof(double)));
        }
    }
}
