/*
 * Model binder for array parameters sent as one comma-separated value: the first value under the
 * model name is split, each part is trimmed and converted with the element type's TypeConverter,
 * and the results are copied into a typed array.
 */
#region Usings

using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using Microsoft.Extensions.Primitives;

#endregion Usings

namespace obsaLin.ITSMPortal.Helpers.MVC
{
    public class JQAjaxArrayBinder : IModelBinder
    {
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            var modelName = bindingContext.ModelName;

            // Try to fetch the value of the argument by name
            var val = bindingContext.ValueProvider.GetValue(modelName);

            var s = val.FirstValue;

            if (s != null)
            {
                Type elementType = bindingContext.ModelType.GetElementType();
                var converter = System.ComponentModel.TypeDescriptor.GetConverter(elementType);
                // Empty parts are dropped, so "1,,2 " binds int[] {1, 2}; a part the converter
                // cannot read throws.
                var values = Array.ConvertAll(s.Split(new[] { ",", "," }, StringSplitOptions.RemoveEmptyEntries), x => converter.ConvertFromString(x.Trim()));
                var typedValues = Array.CreateInstance(elementType, values.Length);

                values.CopyTo(typedValues, 0);
                //this array allows me to create a typed array even though I don't know the element type
                bindingContext.Model = typedValues;
            }
            else
            {
                // A missing value binds an empty array, not null, and binding always reports
                // success.
                bindingContext.Model = Array.CreateInstance(bindingContext.ModelType.GetElementType(), 0);
            }

            bindingContext.Result = ModelBindingResult.Success(bindingContext.Model);
            return Task.CompletedTask;
        }
    }
}
