// Part of the AvalonDock stand-in (see DockingManager.cs): writes and reads the layout tree as XML
// of its own form. Views are not written; on reading, each pane takes the content that had the
// same ContentId in the manager's current layout, and one without such content stays empty.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using AvalonDock.Layout;

namespace AvalonDock.Serializer.Xml
{
    public class XmlLayoutSerializer(DockingManager manager)
    {
        private static readonly GridLengthConverter GridLengths = new();

        public void Serialize(TextWriter writer) => new XDocument(Write(manager.Layout)).Save(writer);

        public void Deserialize(TextReader reader)
        {
            var contents = manager.Layout.Descendents().OfType<LayoutContent>()
                .Where(x => x.ContentId != null && x.Content != null)
                .GroupBy(x => x.ContentId)
                .ToDictionary(x => x.Key, x => x.First());
            var root = (LayoutRoot)Read(XDocument.Load(reader).Root, contents);
            manager.Layout = root;
        }

        private static XElement Write(LayoutElement element)
        {
            var xml = new XElement(element.GetType().Name);
            switch (element)
            {
                case LayoutRoot root:
                    if (root.RootPanel != null)
                        xml.Add(Write(root.RootPanel));
                    xml.Add(new XElement("Hidden", root.Hidden.Select(Write)));
                    return xml;
                case LayoutPanel panel:
                    xml.SetAttributeValue(nameof(panel.Orientation), panel.Orientation);
                    break;
                case LayoutAnchorablePane pane:
                    xml.SetAttributeValue(nameof(pane.DockWidth), GridLengths.ConvertToInvariantString(pane.DockWidth));
                    xml.SetAttributeValue(nameof(pane.DockHeight), GridLengths.ConvertToInvariantString(pane.DockHeight));
                    break;
                case LayoutContent content:
                    xml.SetAttributeValue(nameof(content.Title), content.Title);
                    xml.SetAttributeValue(nameof(content.ContentId), content.ContentId);
                    if (content is LayoutAnchorable anchorable)
                    {
                        xml.SetAttributeValue(nameof(anchorable.CanHide), anchorable.CanHide);
                        xml.SetAttributeValue(nameof(anchorable.CanMove), anchorable.CanMove);
                        xml.SetAttributeValue(nameof(anchorable.CanAutoHide), anchorable.CanAutoHide);
                    }
                    break;
            }
            xml.Add(element.ChildElements.Select(Write));
            return xml;
        }

        private static LayoutElement Read(XElement xml, Dictionary<string, LayoutContent> contents)
        {
            var children = xml.Elements().Where(x => x.Name != "Hidden").Select(x => Read(x, contents)).ToList();
            switch (xml.Name.LocalName)
            {
                case nameof(LayoutRoot):
                    var root = new LayoutRoot { RootPanel = children.OfType<LayoutPanel>().FirstOrDefault() };
                    foreach (var hidden in xml.Elements("Hidden").Elements().Select(x => Read(x, contents)).OfType<LayoutAnchorable>())
                        root.Hidden.Add(hidden);
                    return root;
                case nameof(LayoutPanel):
                    var panel = new LayoutPanel { Orientation = Enum.Parse<Orientation>((string)xml.Attribute(nameof(LayoutPanel.Orientation))) };
                    children.ForEach(panel.Children.Add);
                    return panel;
                case nameof(LayoutAnchorablePane):
                    var pane = new LayoutAnchorablePane
                    {
                        DockWidth = (GridLength)GridLengths.ConvertFromInvariantString((string)xml.Attribute(nameof(LayoutAnchorablePane.DockWidth))),
                        DockHeight = (GridLength)GridLengths.ConvertFromInvariantString((string)xml.Attribute(nameof(LayoutAnchorablePane.DockHeight)))
                    };
                    children.OfType<LayoutAnchorable>().ToList().ForEach(pane.Children.Add);
                    return pane;
                case nameof(LayoutDocumentPane):
                    var documents = new LayoutDocumentPane();
                    children.OfType<LayoutContent>().ToList().ForEach(documents.Children.Add);
                    return documents;
                default:
                    LayoutContent content = xml.Name.LocalName == nameof(LayoutDocument)
                        ? new LayoutDocument()
                        : new LayoutAnchorable
                        {
                            CanHide = (bool?)xml.Attribute(nameof(LayoutAnchorable.CanHide)) ?? true,
                            CanMove = (bool?)xml.Attribute(nameof(LayoutAnchorable.CanMove)) ?? true,
                            CanAutoHide = (bool?)xml.Attribute(nameof(LayoutAnchorable.CanAutoHide)) ?? true
                        };
                    content.Title = (string)xml.Attribute(nameof(LayoutContent.Title));
                    content.ContentId = (string)xml.Attribute(nameof(LayoutContent.ContentId));
                    if (content.ContentId != null && contents.Remove(content.ContentId, out var previous))
                    {
                        var view = previous.Content;
                        previous.Content = null;
                        content.Content = view;
                    }
                    return content;
            }
        }
    }
}
