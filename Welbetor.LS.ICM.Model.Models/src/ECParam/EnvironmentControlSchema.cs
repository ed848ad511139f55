/*
 * Reads, writes, compares and builds temperature-control board configurations stored as XML.
 * CreateInstance reads the board's two cycle-time attributes and passes each group of same-named
 * child elements to that child type's CreateInstances. GetXElement goes the other way, and each
 * child writes its own element. GenDefault builds a standard board in code.
 * TemperatureControlBoardComparer decides whether two boards match by their cycle times and child
 * lists. The three list properties create their lists lazily, so callers can read and add to them
 * without null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models.ECParam
{
    /// <summary>
    /// Compares boards by their cycle times and their child lists.
    /// </summary>
    public class TemperatureControlBoardComparer : IEqualityComparer<TemperatureControlBoard>
    {
        
        /// <summary>
        /// Both boards must be non-null, because their members are read directly. The cheap scalar
        /// checks come first, so the list scans run only when the cycle times already match.
        /// </summary>
        public bool Equals(TemperatureControlBoard x, TemperatureControlBoard y)
        {
            if (x.DA_CycleTime_ms != y.DA_CycleTime_ms)
                return false;

            if (x.SSR_CycleTime_ms != y.SSR_CycleTime_ms)
                return false;

            // Except is one-directional and set-based, so extra items in y and differences in
            // duplicates go undetected.
            if (x.PIDControllers.Except(y.PIDControllers, new ComparerOfPIDController()).ToList().Count() > 0)
                return false;

            // Sensors are matched through TemperatureSensorComparer. It also compares the runtime
            // current temperature, so live readings affect the result.
            if (x.TemperatureSensors.Except(y.TemperatureSensors, new TemperatureSensorComparer()).ToList().Count() > 0)
                return false;

            if (x.LensHeaterSwitches.Except(y.LensHeaterSwitches, new LensHeaterSwitchComparer()).ToList().Count() > 0)
                return false;
              
            return true;
        }
        
        public int GetHashCode(TemperatureControlBoard obj)
        {
            // Returns the comparer's own hash and ignores obj, which forces Equals calls.
            return GetHashCode();
        }
    }

    
    /// <summary>
    /// Holds one board's configuration: two cycle times plus the PID controller, sensor and lens
    /// heater switch lists.
    /// </summary>
    public class TemperatureControlBoard
    {
        /// <summary>
        /// Allocates an instance just to obtain the type name, which is also the XML element name.
        /// </summary>
        public static string ClassName { get { return (new TemperatureControlBoard()).GetType().Name; } }

        
        /// <summary>
        /// GenDefault uses this both as the number of lens heater switches and as the offset for DA
        /// reference channels.
        /// </summary>
        public const int LENS_CH = 6;


        /// <summary>
        /// ToList forces each CreateInstance call to run here, so a malformed child throws at this
        /// point rather than later. An empty element sequence gives an empty list.
        /// </summary>
        public static List<TemperatureControlBoard> CreateInstances(IEnumerable<XElement> elements, XNamespace ns)
        {
            var result = elements.Select(p => CreateInstance(p, ns));
            // Select never returns null, so the null branch never runs.
            if (result != null)
                return result.ToList();
            return null;
        }

        /// <summary>
        /// Child elements with other names are ignored. A board with no children of a kind gets an
        /// empty list for that kind.
        /// </summary>
        public static TemperatureControlBoard CreateInstance(XElement element, XNamespace ns)
        {
            var target = new TemperatureControlBoard();
            // The cast throws if the attribute is missing.
            target.DA_CycleTime_ms = (int)element.Attribute(ns + XMLUtil.GetName(() => target.DA_CycleTime_ms));
            target.SSR_CycleTime_ms = (int)element.Attribute(ns + XMLUtil.GetName(() => target.SSR_CycleTime_ms));

            // Child order follows the document, so channel order depends on the file.
            var elements = element.Elements(ns + PIDController.ClassName);
            // Controllers read here keep a reference channel and target temperature of 0, because
            // PIDController.CreateInstance does not read them.
            target.PIDControllers = PIDController.CreateInstances(elements, ns);

            var elements2 = element.Elements(ns + TemperatureSensor.ClassName);
            target.TemperatureSensors = TemperatureSensor.CreateInstances(elements2, ns);

            var elements3 = element.Elements(ns + LensHeaterSwitch.ClassName);
            target.LensHeaterSwitches = LensHeaterSwitch.CreateInstances(elements3, ns);
            return target;
        }

        
        /// <summary>
        /// Serialization order is PID controllers, then sensors, then lens switches. Target
        /// temperature and reference channel are not written.
        /// </summary>
        public XElement GetXElement(XNamespace ns)
        {
            // The element and its attributes are both placed in ns, which is the layout
            // CreateInstance expects when reading back.
            XElement element = new XElement(ns + ClassName);

            
            element.SetAttributeValue(ns + XMLUtil.GetName(() => this.DA_CycleTime_ms), this.DA_CycleTime_ms);
            element.SetAttributeValue(ns + XMLUtil.GetName(() => this.SSR_CycleTime_ms), this.SSR_CycleTime_ms);

            // Each list is written in its current order, and reading keeps document order, so a
            // write-then-read cycle keeps the channel order.
            foreach (var controller in this.PIDControllers)
            {
                element.Add(controller.GetXElement(ns));
            }
            foreach (var sensor in this.TemperatureSensors)
            {
                element.Add(sensor.GetXElement(ns));
            }
            foreach (var lensHeaterSwitch in this.LensHeaterSwitches)
            {
                element.Add(lensHeaterSwitch.GetXElement(ns));
            }
            return element;
        }



        public static TemperatureControlBoard GenDefault()
        {
            List<LensHeaterSwitch> lensHeaterSwitches = new List<LensHeaterSwitch>();
            // Produces six switches with channels 1 through 6, each with SubControlOn set to 1.
            for (int ch = 1; ch <= LENS_CH; ch++)
            {
                var swit = new LensHeaterSwitch { Ch = ch, SubControlOn = 1 };
                lensHeaterSwitches.Add(swit);
            }

            List<PIDController> pidControllers = new List<PIDController>();
            // idCount runs across both controller loops and always equals the index of the
            // controller just added. The SSR controllers therefore land at indexes 5 and 6.
            int idCount = 0;
            
            for (int ch = 1; ch <= 5; ch++)
            {
                // Five DA controllers. Channel 1 refers to thermometer 1, and channels 2–5 refer
                // to thermometers 8–11, offset by LENS_CH.
                var pidController = new PIDController { DeviceType = EPIDControlDeviceType.DA, Ch = ch, ControlOn = 0, P = 0.0M, I = 0.0M, D = 0.0M, TargetTemperature_degree = 23.0M };
                pidControllers.Add(pidController);

                int refCh = 0;
                // For example, ch 3 gives 3 + 6 = 9, while ch 1 keeps 1.
                if(1 == ch)
                {
                    refCh = ch;
                }
                else
                {
                    refCh = ch + LENS_CH;
                }
                // Because idCount matches the list position, this sets the reference channel on
                // the pidController created in this iteration.
                pidControllers[idCount++].ReferenceThermometerCh = refCh;
            }
            
            // The SSR channels restart at 1, so a controller is identified by its DeviceType and
            // Ch together.
            for (int ch = 1; ch <= 2; ch++)
            {
                var pidController = new PIDController { DeviceType = EPIDControlDeviceType.SSR, Ch = ch, ControlOn = 0, P = 0.0M, I = 0.0M, D = 0.0M, TargetTemperature_degree = 23.0M };
                pidControllers.Add(pidController);

                // Two SSR controllers refer to thermometers 13 and 14.
                pidControllers[idCount++].ReferenceThermometerCh = 12 + ch;
            }

            List<TemperatureSensor> temperatureSensors = new List<TemperatureSensor>();
            for (int ch = 1; ch <= 14; ch++)
            {
                // Fourteen sensors, matching the highest reference channel.
                var sensor = new TemperatureSensor { Ch = ch, AlarmTemperature_degree = 50.0M, LowAlarmTemperature_degree = 99.0M };
                temperatureSensors.Add(sensor);
            }

            // The finished board has 6 switches, 7 controllers and 14 sensors, all in creation
            // order.
            TemperatureControlBoard value = new TemperatureControlBoard
                                                {
                                                    DA_CycleTime_ms = 100,
                                                    SSR_CycleTime_ms = 5000,
                                                    LensHeaterSwitches = lensHeaterSwitches,
                                                    PIDControllers = pidControllers,
                                                    TemperatureSensors = temperatureSensors
                                                };

            return value;
        }

        /// <summary>
        /// Stays null until first read or set. The setter accepts null, and the next read replaces
        /// it with a new empty list.
        /// </summary>
        List<PIDController> pidControllers;

        public List<PIDController> PIDControllers
        {
            get
            {
                // The getter never returns null. An empty list is created on first access.
                if (pidControllers == null)
                    pidControllers = new List<PIDController>();
                return pidControllers;
            }
            // The board keeps the caller's list rather than a copy, so later changes to that list
            // show through the board.
            set { pidControllers = value; }
        }

        List<TemperatureSensor> temperatureSensors;

        public List<TemperatureSensor> TemperatureSensors
        {
            get
            {
                if (temperatureSensors == null)
                    temperatureSensors = new List<TemperatureSensor>();
                return temperatureSensors;
            }
            set { temperatureSensors = value; }
        }


        List<LensHeaterSwitch> lensHeaterSwitches;

        public List<LensHeaterSwitch> LensHeaterSwitches
        {
            get
            {
                if (lensHeaterSwitches == null)
                    lensHeaterSwitches = new List<LensHeaterSwitch>();
                return lensHeaterSwitches;
            }
            set { lensHeaterSwitches = value; }
        }

        /// <summary>
        /// Both are read from and written to attributes of the board element, and a missing
        /// attribute makes CreateInstance throw.
        /// </summary>
        public int DA_CycleTime_ms { get; set; }
        public int SSR_CycleTime_ms { get; set; }
    }
}
