/*
 * Holds one set of normalisation options as nullable values and converts them to and from XML.
 * ReadXml fills the fields from named child elements of a container, and the two WriteXml
 * overloads turn the same eight names back into child elements, either added to a given container
 * or wrapped in a new NormalisationSettings element. Changes made through the properties raise
 * PropertyChanged, but loading from XML does not.
 */
using System.Xml.Linq;
using Utilities.XmlParsing;

namespace RotorGeneBase.XmlParsing
{    
    public class NormalisationSettings : System.ComponentModel.INotifyPropertyChanged{

        #region constructors

        public NormalisationSettings(){
        }

        #endregion

        #region fields

        /// <summary>
        /// Every option is nullable, so an unset option stays distinct from false or zero and is
        /// carried through reading and writing as null.
        /// </summary>
        private bool? _normaliseEnabled;
        private int? _normaliseIgnoreFirst;
        private bool? _normaliseSlopeCorrection;
        private double? _normaliseNTCPercentage;
        private int? _normaliseMinimumReactionEfficiency;
        private bool? _normaliseMinimumReactionEffOn; 
        private bool? _normaliseDynamicTube;
        private int? _algorithm;
        #endregion

        #region properties

        public bool? NormaliseEnabled{
            get{ return _normaliseEnabled; }
            // The event is raised on every assignment, even when the new value equals the old one.
            // The same pattern is used by every property below.
            set
            {
                _normaliseEnabled = value;
                NotifyPropertyChanged("NormaliseEnabled");
            }
        }

        public int? NormaliseIgnoreFirst{
            get { return _normaliseIgnoreFirst; }
            set
            {
                _normaliseIgnoreFirst = value;
                NotifyPropertyChanged("NormaliseIgnoreFirst");
            }
        }

        public bool? NormaliseSlopeCorrection{
            get { return _normaliseSlopeCorrection; }
            set
            {
                _normaliseSlopeCorrection = value;
                NotifyPropertyChanged("NormaliseSlopeCorrection");
            }
        }

        public double? NormaliseNTCPercentage{
            get { return _normaliseNTCPercentage; }
            set
            {
                _normaliseNTCPercentage = value;
                NotifyPropertyChanged("NormaliseNTCPercentage");
            }
        }

        public int? NormaliseMinimumReactionEfficiency{
            get { return _normaliseMinimumReactionEfficiency; }
            set
            {
                _normaliseMinimumReactionEfficiency = value;
                NotifyPropertyChanged("NormaliseMinimumReactionEfficiency");
            }
        }

        public bool? NormaliseMinimumReactionEffOn{
            get { return _normaliseMinimumReactionEffOn; }
            set
            {
                _normaliseMinimumReactionEffOn = value;
                NotifyPropertyChanged("NormaliseMinimumReactionEffOn");
            }
        }

        public bool? NormaliseDynamicTube
        {
            get { return _normaliseDynamicTube; }
            set
            {
                _normaliseDynamicTube = value;
                NotifyPropertyChanged("NormaliseDynamicTube");
            }
        }

        public int? Algorithm
        {
            get { return _algorithm; }
            set
            {
                _algorithm = value;
                NotifyPropertyChanged("Algorithm");
            }
        }

        #endregion properties

        #region public methods

        /// <summary>
        /// Reads each option from a child element of the same name. This pairs with WriteXml, which
        /// uses the same element names, so the output of WriteXml can be read back.
        /// </summary>
        public void ReadXml(XContainer normalisationSettings)
        {
            // On a null container, the method returns before any field is touched, so all previous
            // values stay as they were.
            if (normalisationSettings == null)
                return;
            // Assigns the backing fields rather than the properties, so no PropertyChanged event
            // fires while loading. Any bound listener must refresh on its own after ReadXml.
            // Booleans are matched against Utils.TrueValue and Utils.FalseValue.
            _normaliseEnabled = normalisationSettings.GetElementBoolValue("NormaliseEnabled", Utils.TrueValue, Utils.FalseValue);
            _normaliseIgnoreFirst = normalisationSettings.GetElementIntValue("NormaliseIgnoreFirst");
            _normaliseSlopeCorrection = normalisationSettings.GetElementBoolValue("NormaliseSlopeCorrection", Utils.TrueValue, Utils.FalseValue);
            _normaliseNTCPercentage = normalisationSettings.GetElementDoubleValue("NormaliseNTCPercentage");
            _normaliseMinimumReactionEfficiency = normalisationSettings.GetElementIntValue("NormaliseMinimumReactionEfficiency");
            _normaliseMinimumReactionEffOn = normalisationSettings.GetElementBoolValue("NormaliseMinimumReactionEffOn", Utils.TrueValue, Utils.FalseValue);
            _normaliseDynamicTube = normalisationSettings.GetElementBoolValue("NormaliseDynamicTube", Utils.TrueValue, Utils.FalseValue);
            _algorithm = normalisationSettings.GetElementIntValue("Algorithm");
        }

        /// <summary>
        /// Appends elements and never clears existing ones, so calling this twice on one container
        /// leaves each name in it twice.
        /// </summary>
        public void WriteXml(XContainer element)
        {
            if (element == null)
                return;
            // Booleans go through Utils.ConvertBoolToRotorGene3000String rather than the default
            // XML formatting, to match the text that ReadXml compares against.
            element.Add(new XElement("NormaliseEnabled", Utils.ConvertBoolToRotorGene3000String(NormaliseEnabled)));
            // LINQ to XML ignores null content, so an unset option is written as an empty element
            // such as <NormaliseIgnoreFirst />.
            element.Add(new XElement("NormaliseIgnoreFirst", NormaliseIgnoreFirst));
            element.Add(new XElement("NormaliseSlopeCorrection", Utils.ConvertBoolToRotorGene3000String(NormaliseSlopeCorrection)));
            // LINQ to XML formats the double with XmlConvert, so the text does not depend on the
            // current culture.
            element.Add(new XElement("NormaliseNTCPercentage", NormaliseNTCPercentage));
            element.Add(new XElement("NormaliseMinimumReactionEfficiency", NormaliseMinimumReactionEfficiency));
            element.Add(new XElement("NormaliseMinimumReactionEffOn", Utils.ConvertBoolToRotorGene3000String(NormaliseMinimumReactionEffOn)));
            element.Add(new XElement("NormaliseDynamicTube", Utils.ConvertBoolToRotorGene3000String(NormaliseDynamicTube)));
            element.Add(new XElement("Algorithm", Algorithm));
        }

        /// <summary>
        /// Produces a standalone NormalisationSettings element holding the eight option elements,
        /// in the same order as the overload above.
        /// </summary>
        public XElement WriteXml()
        {
            XElement returnValue = new XElement("NormalisationSettings");
            WriteXml(returnValue);
            return returnValue;
        }

        #endregion

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Public, so outside code can also raise the event for any property name. Nothing happens
        /// when there are no subscribers.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName){
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }      
    }
}
