<?xml version="1.0" encoding="utf-8"?>
<Experiment>
  <RexHeader>REX 3.15</RexHeader>
  <Operator>operator</Operator>
  <RunId>run-0001</RunId>
  <StartTime>2024-01-01 10:00:00</StartTime>
  <FinishTime>2024-01-01 11:10:00</FinishTime>
  <Rotor>2</Rotor>
  <ChannelTypes>
    <ChannelType>
      <ID>1</ID>
      <Name>Green</Name>
    </ChannelType>
    <ChannelType>
      <ID>2</ID>
      <Name>Yellow</Name>
    </ChannelType>
  </ChannelTypes>
  <Profile>
    <SharedData>
      <CalibrateBefore>1</CalibrateBefore>
      <OptoDenatCalibrator>
        <TubePosition>1</TubePosition>
        <StartTemp>60</StartTemp>
        <EndTemp>95</EndTemp>
        <HoldFor>5</HoldFor>
        <TempOffset>0</TempOffset>
      </OptoDenatCalibrator>
    </SharedData>
    <HoldCycle>
      <IsDenature>True</IsDenature>
      <Temperature>95</Temperature>
      <HoldFor>600</HoldFor>
      <RotorSpeed>400</RotorSpeed>
    </HoldCycle>
    <Cycle>
      <RepeatCount>10</RepeatCount>
      <NormalCyclePoint>
        <Temperature>95</Temperature>
        <RemainFor>10</RemainFor>
        <AcquirePeriod>0</AcquirePeriod>
        <RotorSpeed>400</RotorSpeed>
        <TouchdownDegrees>0</TouchdownDegrees>
        <TouchdownCycles>0</TouchdownCycles>
        <LongRangeTime>0</LongRangeTime>
        <LongRangeCycles>0</LongRangeCycles>
      </NormalCyclePoint>
      <NormalCyclePoint>
        <Temperature>60</Temperature>
        <RemainFor>30</RemainFor>
        <AcquirePeriod>0</AcquirePeriod>
        <RotorSpeed>400</RotorSpeed>
        <TouchdownDegrees>0</TouchdownDegrees>
        <TouchdownCycles>0</TouchdownCycles>
        <LongRangeTime>0</LongRangeTime>
        <LongRangeCycles>0</LongRangeCycles>
        <AcquireTo>
          <ID>1</ID>
          <ChannelTypeRef>1</ChannelTypeRef>
          <ChannelTypeRef>2</ChannelTypeRef>
        </AcquireTo>
      </NormalCyclePoint>
    </Cycle>
  </Profile>
  <AutoGain>
    <Temperature>60</Temperature>
    <Mode>0</Mode>
    <AutoGainChannel>
      <TubePosition>1</TubePosition>
      <MaxReading>10</MaxReading>
      <MinReading>5</MinReading>
      <ChannelTypeRef>1</ChannelTypeRef>
      <CalibrationMode>0</CalibrationMode>
      <MinGain>-10</MinGain>
      <MaxGain>10</MaxGain>
    </AutoGainChannel>
  </AutoGain>
  <Samples>
    <IDFormat>1</IDFormat>
    <Page>
      <Sample>
        <ID>1</ID>
        <Name>S-001</Name>
        <Type>2</Type>
        <GivenConc>0</GivenConc>
        <Selected>True</Selected>
        <Color>255</Color>
        <TubePosition>1</TubePosition>
        <LinePattern>0</LinePattern>
      </Sample>
      <Sample>
        <ID>2</ID>
        <Name>S-002</Name>
        <Notes>repeat</Notes>
        <Type>2</Type>
        <GivenConc>0</GivenConc>
        <Selected>True</Selected>
        <Color>65280</Color>
        <TubePosition>2</TubePosition>
        <LinePattern>0</LinePattern>
      </Sample>
      <Sample>
        <ID>3</ID>
        <Name>PC</Name>
        <Type>5</Type>
        <GivenConc>0</GivenConc>
        <Selected>True</Selected>
        <Color>16711680</Color>
        <TubePosition>3</TubePosition>
        <LinePattern>0</LinePattern>
      </Sample>
      <Sample>
        <ID>4</ID>
        <Name>4</Name>
        <Type>0</Type>
        <GivenConc>0</GivenConc>
        <Selected>False</Selected>
        <Color>0</Color>
        <TubePosition>4</TubePosition>
        <LinePattern>0</LinePattern>
      </Sample>
    </Page>
  </Samples>
  <RawChannels>
    <RawChannel>
      <Name>Cycling A.Green</Name>
      <StartX>1</StartX>
      <StepX>1</StepX>
      <MinXPoints>10</MinXPoints>
      <XAxisLabel>Cycle</XAxisLabel>
      <YAxisLabel>Fluorescence</YAxisLabel>
      <ExternalSource></ExternalSource>
      <Reading>1.02 1.03 1.05 1.10 1.35 2.40 5.10 8.90 11.20 12.10</Reading>
      <Reading>1.01 1.02 1.02 1.03 1.04 1.08 1.25 1.90 3.60 6.40</Reading>
      <Reading>1.00 1.02 1.08 1.40 2.90 6.20 9.80 11.60 12.30 12.50</Reading>
      <Reading>0.98 0.99 0.98 0.99 1.00 0.99 0.98 0.99 1.00 0.99</Reading>
      <UserChannel>False</UserChannel>
      <Hidden>False</Hidden>
      <ChannelTypeRef>1</ChannelTypeRef>
    </RawChannel>
    <RawChannel>
      <Name>Cycling A.Yellow</Name>
      <StartX>1</StartX>
      <StepX>1</StepX>
      <MinXPoints>10</MinXPoints>
      <XAxisLabel>Cycle</XAxisLabel>
      <YAxisLabel>Fluorescence</YAxisLabel>
      <ExternalSource></ExternalSource>
      <Reading>2.00 2.01 2.01 2.02 2.02 2.03 2.03 2.04 2.04 2.05</Reading>
      <Reading>2.00 2.02 2.05 2.20 2.90 4.80 7.70 9.40 10.10 10.30</Reading>
      <Reading>2.01 2.03 2.10 2.50 3.90 6.90 9.50 10.80 11.20 11.30</Reading>
      <Reading>1.99 2.00 1.99 2.00 2.01 2.00 1.99 2.00 2.01 2.00</Reading>
      <UserChannel>False</UserChannel>
      <Hidden>False</Hidden>
      <ChannelTypeRef>2</ChannelTypeRef>
    </RawChannel>
  </RawChannels>
  <Analyses>
    <Quantitate>
      <ID>1</ID>
      <RawChannelRef>Cycling A.Green</RawChannelRef>
      <Threshold>0.1</Threshold>
      <NormalisationSettings>
        <NormaliseEnabled>True</NormaliseEnabled>
        <NormaliseIgnoreFirst>5</NormaliseIgnoreFirst>
        <NormaliseSlopeCorrection>False</NormaliseSlopeCorrection>
        <NormaliseNTCPercentage>10</NormaliseNTCPercentage>
        <NormaliseMinimumReactionEfficiency>0</NormaliseMinimumReactionEfficiency>
        <NormaliseMinimumReactionEffOn>False</NormaliseMinimumReactionEffOn>
        <NormaliseDynamicTube>True</NormaliseDynamicTube>
        <Algorithm>0</Algorithm>
      </NormalisationSettings>
    </Quantitate>
    <Quantitate>
      <ID>2</ID>
      <RawChannelRef>Cycling A.Yellow</RawChannelRef>
      <Threshold>0.2</Threshold>
    </Quantitate>
    <Melt>
      <ID>3</ID>
    </Melt>
  </Analyses>
  <Traces>
    <Tmp2>95.0 60.0 95.0 60.0</Tmp2>
    <TubeTemperature>94.8 60.1 94.9 60.0</TubeTemperature>
  </Traces>
  <Genotypes>
    <Genotype>
      <Name>Wild type</Name>
      <ShortName>WT</ShortName>
      <BinBits>1</BinBits>
    </Genotype>
  </Genotypes>
</Experiment>
