namespace CompiledAvaloniaXaml {
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class StylesPopulator {
        public static unsafe void PopulateTokens(global::System.IServiceProvider prov, global::Avalonia.Controls.ResourceDictionary parent)
        {
            var __context = new global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary>(prov, new object[] { global::CompiledAvaloniaXaml.StylesPopulator.TokenSingletons.Singleton, }, "avares://PelbeTec.App/Themes/Tokens.axaml");
            __context.RootObject = parent;
            __context.IntermediateRoot = parent;
            var parent1 = parent;
            __context.PushParent(parent1);
            {
                var resources = parent1;
                if ((object)resources is global::Avalonia.Controls.ResourceDictionary __resources)
                    __resources.EnsureCapacity(__resources.Count + 57);
                resources.Add("Color.Surface", global::Avalonia.Media.Color.FromUInt32(0xffffffff));
                resources.Add("Color.Surface2", global::Avalonia.Media.Color.FromUInt32(0xfff7f8fa));
                resources.Add("Color.Surface3", global::Avalonia.Media.Color.FromUInt32(0xffeef0f4));
                resources.Add("Color.Border", global::Avalonia.Media.Color.FromUInt32(0xffe5e7eb));
                resources.Add("Color.BorderStrong", global::Avalonia.Media.Color.FromUInt32(0xffd1d5db));
                resources.Add("Color.Text1", global::Avalonia.Media.Color.FromUInt32(0xff1a1b1f));
                resources.Add("Color.Text2", global::Avalonia.Media.Color.FromUInt32(0xff6b7280));
                resources.Add("Color.TextOnAccent", global::Avalonia.Media.Color.FromUInt32(0xffffffff));
                resources.Add("Color.Accent", global::Avalonia.Media.Color.FromUInt32(0xff2563eb));
                resources.Add("Color.AccentHover", global::Avalonia.Media.Color.FromUInt32(0xff1d4ed8));
                resources.Add("Color.AccentPressed", global::Avalonia.Media.Color.FromUInt32(0xff1e40af));
                resources.Add("Color.AccentSubtle", global::Avalonia.Media.Color.FromUInt32(0xffeff6ff));
                resources.Add("Color.Success", global::Avalonia.Media.Color.FromUInt32(0xff10b981));
                resources.Add("Color.SuccessSubtle", global::Avalonia.Media.Color.FromUInt32(0xffd1fae5));
                resources.Add("Color.Warning", global::Avalonia.Media.Color.FromUInt32(0xfff59e0b));
                resources.Add("Color.WarningSubtle", global::Avalonia.Media.Color.FromUInt32(0xfffef3c7));
                resources.Add("Color.Danger", global::Avalonia.Media.Color.FromUInt32(0xffef4444));
                resources.Add("Color.DangerSubtle", global::Avalonia.Media.Color.FromUInt32(0xfffee2e2));
                resources.AddDeferred("Brush.Surface", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&TokenBrushBuilders.Build_1, __context));
                resources.AddDeferred("Brush.Surface2", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&TokenBrushBuilders.Build_2, __context));
                resources.AddDeferred("Brush.Surface3", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&TokenBrushBuilders.Build_3, __context));
                resources.AddDeferred("Brush.Border", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&TokenBrushBuilders.Build_4, __context));
                resources.AddDeferred("Brush.BorderStrong", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&TokenBrushBuilders.Build_5, __context));
                resources.AddDeferred("Brush.Text1", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&TokenBrushBuilders.Build_6, __context));
                resources.AddDeferred("Brush.Text2", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&TokenBrushBuilders.Build_7, __context));
                resources.AddDeferred("Brush.TextOnAccent", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&TokenBrushBuilders.Build_8, __context));
                resources.AddDeferred("Brush.Accent", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&TokenBrushBuilders.Build_9, __context));
                resources.AddDeferred("Brush.AccentHover", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&TokenBrushBuilders.Build_10, __context));
                resources.AddDeferred("Brush.AccentPressed", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&TokenBrushBuilders.Build_11, __context));
                resources.AddDeferred("Brush.AccentSubtle", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&TokenBrushBuilders.Build_12, __context));
                resources.AddDeferred("Brush.Success", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&TokenBrushBuilders.Build_13, __context));
                resources.AddDeferred("Brush.SuccessSubtle", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&TokenBrushBuilders.Build_14, __context));
                resources.AddDeferred("Brush.Warning", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&TokenBrushBuilders.Build_15, __context));
                resources.AddDeferred("Brush.WarningSubtle", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&TokenBrushBuilders.Build_16, __context));
                resources.AddDeferred("Brush.Danger", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&TokenBrushBuilders.Build_17, __context));
                resources.AddDeferred("Brush.DangerSubtle", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&TokenBrushBuilders.Build_18, __context));
                resources.Add("Size.s1", 4D);
                resources.Add("Size.s2", 8D);
                resources.Add("Size.s3", 12D);
                resources.Add("Size.s4", 16D);
                resources.Add("Size.s5", 24D);
                resources.Add("Size.s6", 32D);
                resources.Add("Thickness.WindowPadding", new global::Avalonia.Thickness(24D, 24D, 24D, 24D));
                resources.Add("Thickness.CardPadding", new global::Avalonia.Thickness(20D, 20D, 20D, 20D));
                resources.Add("Thickness.SectionGap", new global::Avalonia.Thickness(0D, 0D, 0D, 24D));
                resources.Add("Radius.Card", new global::Avalonia.CornerRadius(8D, 8D, 8D, 8D));
                resources.Add("Radius.Input", new global::Avalonia.CornerRadius(6D, 6D, 6D, 6D));
                resources.Add("Radius.Button", new global::Avalonia.CornerRadius(6D, 6D, 6D, 6D));
                resources.Add("Radius.Pill", new global::Avalonia.CornerRadius(999D, 999D, 999D, 999D));
                resources.Add("Size.ControlHeight", 36D);
                resources.Add("Size.ControlHeightSmall", 28D);
                resources.Add("Size.ControlHeightLarge", 44D);
                resources.AddDeferred("Font.Family", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&TokenBrushBuilders.Build_19, __context));
                resources.Add("Font.Display", 24D);
                resources.Add("Font.Title", 18D);
                resources.Add("Font.Body", 14D);
                resources.Add("Font.Caption", 12D);
            }
            __context.PopParent();
            if ((object)parent1 is global::Avalonia.StyledElement __styled0)
            {
                global::Avalonia.Controls.NameScope.SetNameScope(__styled0, __context.AvaloniaNameScope);
            }
            __context.AvaloniaNameScope.Complete();
        }

        public static global::Avalonia.Controls.ResourceDictionary CreateTokens(global::System.IServiceProvider prov)
        {
            var typed = new global::Avalonia.Controls.ResourceDictionary();
            PopulateTokens(prov, typed);
            return typed;
        }
    }
}
#pragma warning restore 1591
