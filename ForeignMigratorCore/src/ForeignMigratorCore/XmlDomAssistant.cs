using System;
using System.Collections;
using System.Xml;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Summary description for XmlDomAssistant.
	/// </summary>
	public class XmlDomAssistant
	{
		#region Constants & Globals

		private const string defaultXmlConst = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";

		/// <summary>
		/// Объект с представлением структуры ХМЛ
		/// </summary>
		private XmlDocument xmlDoc;

		#endregion Constants & Globals

		#region Constructor

		/// <summary>
		/// Конструктор проверки ХМЛ документа
		/// </summary>
		/// <param name="data">ХМЛ в виде строки или имя файла, где сохсранен ХМЛ</param>
		/// <param name="fromFile">индикатор того, откуда брать данные - false из строки, true - из файла</param>
		public XmlDomAssistant(string data, bool fromFile)
		{
			try
			{
				xmlDoc = new XmlDocument();

				// Determine methord of document inicialization
				if (fromFile)
					xmlDoc.Load(data);
				else
					xmlDoc.LoadXml(data);
			}
			catch (Exception err)
			{
				xmlDoc = null;
				Msc.HandleException(err, true, true);
			}
		}

		/// <summary>
		/// Конструктор создания нового ХМЛ
		/// </summary>
		/// <param name="root">имя корневого элемента</param>
		public XmlDomAssistant(string root)
		{
			try
			{
				xmlDoc = new XmlDocument();
				string result = defaultXmlConst + "<" + root + "/>";
				xmlDoc.LoadXml(result);
			}
			catch (Exception err)
			{
				xmlDoc = null;
				Msc.HandleException(err, true, true);
			}
		}

		#endregion Constructor

		#region Methods

		/// <summary>
		/// Метод для создания узла в ХМЛ, если в функции задан parent={null}, создается узел 
		/// с именем nodeName в корневом узле root
		/// </summary>
		/// <param name="nodeName">имя узла, который нужно создать</param>
		/// <param name="parent">узел, в котором будет создан новый, если передать параметр null, новый узел будет создан в корневом узле</param>
		/// <returns>Созданный узел</returns>
		public XmlNode CreateNode(string nodeName, XmlNode parent)
		{
			XmlNode childNode = null;

			try
			{
				childNode = xmlDoc.CreateNode(XmlNodeType.Element, nodeName, null);

				if (parent != null)
					parent.AppendChild(childNode);
				else
					xmlDoc.DocumentElement.AppendChild(childNode);
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}

			return childNode;
		}

		/// <summary>
		/// Метод для создания узла в ХМЛ, если в функции задан parent={null}, создается узел 
		/// с именем nodeName в корневом узле parent
		/// </summary>
		/// <param name="nodeName">имя узла, который нужно создать</param>
		/// <param name="parent">узел, в котором будет создан новый, если передать параметр null, новый узел будет создан в корневом узле</param>
		/// <param name="nodeInnerText">значение узла</param>
		/// <returns>Созданный узел</returns>
		public XmlNode CreateNodeWithInnerText(string nodeName, XmlNode parent, string nodeInnerText)
		{
			XmlNode childNode = null;

			try
			{
				childNode = CreateNode(nodeName, parent);
				childNode.InnerText = nodeInnerText;
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}

			return childNode;
		}

		/// <summary>
		/// Метод для создания узла в ХМЛ, с атрибутом, если в функции задан parent={null}, создается узел 
		/// с именем nodeName в корневом узле parent
		/// </summary>
		/// <param name="nodeName">имя узла, который нужно создать</param>
		/// <param name="parent">узел, в котором будет создан новый, если передать параметр null, новый узел будет создан в корневом узле</param>
		/// <param name="attributeName">имя атрибута</param>
		/// <param name="attributeValue">значение атрибута</param>
		/// <returns>Созданный узел</returns>
		public XmlNode CreateNodeWithAttribute(string nodeName, XmlNode parent, string attributeName, string attributeValue)
		{
			XmlNode childNode = null;

			try
			{
				childNode = CreateNode(nodeName, parent);
				AddAttribute(childNode, attributeName, attributeValue);
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}

			return childNode;
		}

		/// <summary>
		/// Метод добавления атрибута к указанному узлу
		/// </summary>
		/// <param name="node">узел к которому добавить атрибут</param>
		/// <param name="attributeName">имя атрибута</param>
		/// <param name="attributeValue">значение атрибута</param>
		public void AddAttribute(XmlNode node, string attributeName, string attributeValue)
		{
			try
			{
				XmlAttribute attributeNode = xmlDoc.CreateAttribute(attributeName);
				attributeNode.Value = attributeValue;
				node.Attributes.SetNamedItem(attributeNode);
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}
		}


		/// <summary>
		/// Метод установки атрибута к указанному узлу
		/// </summary>
		/// <param name="queryString">XPath запрос в рамках корневого узла</param>
		/// <param name="attributeName">имя атрибута</param>
		/// <param name="attributeValue">значение атрибута</param>
		/// <param name="checkExistance">проверять существование элемента (true) или нет (false)</param>
		public void SetAttribute(string queryString, string attributeName, string attributeValue, bool checkExistance)
		{
			try
			{
				XmlNode node = SelectNode(queryString);

				if (checkExistance)
					node.Attributes.GetNamedItem(attributeName).Value = attributeValue;
				else if (node != null)
					node.Attributes.GetNamedItem(attributeName).Value = attributeValue;
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}
		}

		/// <summary>
		/// Метод для выбора группы узлов с расположением в корневом элементе
		/// </summary>
		/// <param name="queryString">XPath запрос в рамках корневого узла</param>
		/// <returns>Перечень выбранных узлов</returns>
		public XmlNodeList SelectNodes(string queryString)
		{
			XmlNodeList nodes = null;

			try
			{
				nodes = SelectNodes2(xmlDoc, queryString);
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}

			return nodes;
		}

		/// <summary>
		/// Метод для выбора группы узлов с расположением в указанном элементе
		/// </summary>
		/// <param name="parent">элемент, узлы которого будет выбираться</param>
		/// <param name="queryString">XPath запрос в рамках указанного узла</param>
		/// <returns>Перечень выбранных узлов</returns>
		public XmlNodeList SelectNodes2(XmlNode parent, string queryString)
		{
			XmlNodeList nodes = null;

			try
			{
				nodes = parent.SelectNodes(queryString);
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}

			return nodes;
		}

		/// <summary>
		/// Метод для выбора отдельного элемента с расположением в корневом элементе
		/// </summary>
		/// <param name="queryString">XPath запрос в рамках корневого узла</param>
		/// <returns>Выбранный узел</returns>
		public XmlNode SelectNode(string queryString)
		{
			XmlNode node = null;

			try
			{
				node = SelectNode2(xmlDoc, queryString);
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}

			return node;
		}

		/// <summary>
		/// Метод для выбора отдельного элемента с расположением в указанном элементе
		/// </summary>
		/// <param name="parent">элемент, узлы которого будет выбираться</param>
		/// <param name="queryString">XPath запрос в рамках указанного узла</param>
		/// <returns>Выбранный узел</returns>
		public XmlNode SelectNode2(XmlNode parent, string queryString)
		{
			XmlNode node = null;

			try
			{
				node = parent.SelectSingleNode(queryString);
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}

			return node;
		}

		/// <summary>
		/// Метод для получения экстернальной строки ХМЛ, которая начинается с корневого узла
		/// </summary>
		/// <returns>строка ХМЛ</returns>
		public string GetOuterXml()
		{
			try
			{
				return GetOuterXml2(xmlDoc);
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
				return null;
			}
		}

		/// <summary>
		/// Метод для получения экстернальной строки ХМЛ, которая начинается с узла node
		/// </summary>
		/// <param name="node">узел, который будет крнем для ХМЛа</param>
		/// <returns>строка ХМЛ</returns>
		public string GetOuterXml2(XmlNode node)
		{
			try
			{
				return node.OuterXml;
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
				return null;
			}
		}

		/// <summary>
		/// Метод для выбора корневого узла
		/// </summary>
		/// <returns>корневой узел</returns>
		public XmlNode GetRoot()
		{
			try
			{
				return xmlDoc.DocumentElement;
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
				return null;
			}
		}

		/// <summary>
		/// Метод получения значения узла от корневого узла
		/// </summary>
		/// <param name="queryString">XPath запрос в рамках корневого узла</param>
		/// <returns>Значение выбранного узла</returns>
		public string GetNodeInnerText(string queryString)
		{
			try
			{
				return GetNodeInnerText2(xmlDoc, queryString);
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
				return null;
			}
		}

		/// <summary>
		/// Метод задания значения узла от корневого узла
		/// </summary>
		/// <param name="queryString">XPath запрос в рамках корневого узла</param>
		/// <param name="nodeInnerText">значение, которое нужно присвоить узлу</param>
		public void SetNodeInnerText(string queryString, string nodeInnerText)
		{
			try
			{
				SetNodeInnerText2(xmlDoc, queryString, nodeInnerText);
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}
		}

		/// <summary>
		/// Метод получения значения узла от указанного узла
		/// </summary>
		/// <param name="node">узел, от которого необходимо искать отдельный узел</param>
		/// <param name="queryString">XPath запрос в рамках узла</param>
		/// <returns>Значение выбранного узла</returns>
		public string GetNodeInnerText2(XmlNode node, string queryString)
		{
			try
			{
				return node.SelectSingleNode(queryString).InnerText;
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
				return null;
			}
		}

		/// <summary>
		/// Метод задания значения узла от указанного узла
		/// </summary>
		/// <param name="node">узел, от которого необходимо искать отдельный узел</param>
		/// <param name="queryString">XPath запрос в рамках узла</param>
		/// <param name="nodeInnerText">значение, которое будет присвоено выбранному узлу</param>
		public void SetNodeInnerText2(XmlNode node, string queryString, string nodeInnerText)
		{
			try
			{
				node.SelectSingleNode(queryString).InnerText = nodeInnerText;
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}
		}

		/// <summary>
		/// Метод получения атрибута с указанного узла
		/// </summary>
		/// <param name="queryString">XPath запрос последнего узла, с которого будет производиться получение атрибута, который задается вторым параметром</param>
		/// <param name="attributeName">имя атрибута</param>
		/// <returns>Значение выбранного атрибута с указанного узла</returns>
		public string GetNodeAttributeValue(string queryString, string attributeName)
		{
			try
			{
				return GetNodeAttributeValue2(xmlDoc.SelectSingleNode(queryString), attributeName);
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
				return null;
			}
		}

		/// <summary>
		/// Метод задания атрибута с указанного узла
		/// </summary>
		/// <param name="queryString">XPath запрос последнего узла, с которого будет производиться задание атрибута, который задается вторым параметром</param>
		/// <param name="attributeName">имя атрибута</param>
		/// <param name="attributeValue">значение, которое будет присвоено выбранному атрибуту указанного узла</param>
		public void SetNodeAttributeValue(string queryString, string attributeName, string attributeValue)
		{
			try
			{
				SetNodeAttributeValue2(xmlDoc.SelectSingleNode(queryString), attributeName, attributeValue);
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}
		}

		/// <summary>
		/// Метод получения атрибута с указанного узла
		/// </summary>
		/// <param name="node">узел, с которого нужно получить атрибут</param>
		/// <param name="attributeName">имя атрибута</param>
		/// <returns>Значение выбранного атрибута с указанного узла</returns>
		public string GetNodeAttributeValue2(XmlNode node, string attributeName)
		{
			try
			{
				return node.Attributes.GetNamedItem(attributeName).Value;
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
				return null;
			}
		}

		/// <summary>
		/// Метод установки аттрибута для указанного узла
		/// </summary>
		/// <param name="node">узел, которому необходимо установить атрибут</param>
		/// <param name="attributeName">имя атрибута</param>
		/// <param name="attributeValue">значение аттрибута</param>
		public void SetNodeAttributeValue2(XmlNode node, string attributeName, string attributeValue)
		{
			try
			{
				node.Attributes.GetNamedItem(attributeName).Value = attributeValue;
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}
		}

		/// <summary>
		/// Метод нахождения значений указанного атрибута для указанных узлов
		/// </summary>
		/// <param name="queryString">XPath запрос узлов, от корневого элемента</param>
		/// <param name="attributeName">имя атрибута, значения которого необходимо получить</param>
		/// <returns>Лист со значениями</returns>
		public ArrayList GetNodesAttributesValues(string queryString, string attributeName)
		{
			try
			{
				return GetNodesAttributesValues2(xmlDoc, queryString, attributeName);
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
				return null;
			}
		}

		/// <summary>
		/// Метод нахождения значений указанного атрибута для указанных узлов
		/// </summary>
		/// <param name="node">узел, от которого необходимо искать значения атрибутов</param>
		/// <param name="queryString">XPath запрос узлов, от корневого элемента</param>
		/// <param name="attributeName">имя атрибута, значения которого необходимо получить</param>
		/// <returns>Лист со значениями</returns>
		public ArrayList GetNodesAttributesValues2(XmlNode node, string queryString, string attributeName)
		{
			ArrayList attrValue = null;

			try
			{
				attrValue = new ArrayList();
				foreach (XmlNode childNode in SelectNodes2(node, queryString))
					attrValue.Add(childNode.Attributes.GetNamedItem(attributeName).Value);
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}

			return attrValue;
		}

		/// <summary>
		/// Метод для полного копирования узла в новый документ
		/// Необходимо для наглядности буфера обмена
		/// </summary>
		/// <param name="srcNode">исходный (оригинальный) узел</param>
		/// <param name="cloneParent">узел-родитель в который будет помещён скопированный узел</param>
		private XmlNode internalCopyNode(XmlNode srcNode, XmlNode cloneParent)
		{
			XmlNode cloneNode = null;

			try
			{
				if (srcNode.NodeType != XmlNodeType.Element)
					return cloneParent.AppendChild(xmlDoc.ImportNode(srcNode, true));
				cloneNode = CreateNode(srcNode.Name, cloneParent);
				foreach (XmlAttribute node in srcNode.Attributes)
				{
					AddAttribute(cloneNode, node.Name, node.Value);
				}
				for (XmlNode node = srcNode.FirstChild; node != null; node = node.NextSibling)
				{
					internalCopyNode(node, cloneNode);
				}
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}

			return cloneNode;
		}

		/// <summary>
		/// Метод для полного копирования узла в новый документ или дерево
		/// </summary>
		/// <param name="node">исходный (оригинальный) узел</param>
		/// <param name="cloneParent">узел-родитель в который будет помещён скопированный узел</param>
		public XmlNode CopyNode(XmlNode node, XmlNode cloneParent)
		{
			XmlNode cloneNode = null;

			try
			{
				if (node.OwnerDocument == cloneParent.OwnerDocument)
				{
					cloneNode = node.CloneNode(true);
				}
				else
				{
					cloneNode = internalCopyNode(node, cloneParent);
				}
				cloneParent.AppendChild(cloneNode);
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}

			return cloneNode;
		}

		/// <summary>
		/// Метод для удаления узла запрашиваемого от корневого элемента
		/// </summary>
		/// <param name="queryString">строка запроса в рамках корневого узла</param>
		public void RemoveNode(string queryString)
		{
			try
			{
				XmlNode node = xmlDoc.SelectSingleNode(queryString);
				node.ParentNode.RemoveChild(node);
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}
		}

		/// <summary>
		/// Метод для удаления узлов запрашиваемых от указанного узла
		/// </summary>
		/// <param name="parentNode">родительский узел</param>
		/// <param name="queryString">строка запроса в указанном узле</param>
		public void RemoveNodes2(XmlNode parentNode, string queryString)
		{
			try
			{
				XmlNodeList nodeList = SelectNodes2(parentNode, queryString);
				foreach (XmlNode node in nodeList)
					node.ParentNode.RemoveChild(node);
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}
		}

		#endregion Methods
	}
}
