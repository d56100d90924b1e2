<?xml version="1.0" encoding="utf-8"?>
<!-- Stand-in for the MARC21-to-MODS stylesheet: title, names, imprint, ISBN and record identifier only. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:marc="http://www.loc.gov/MARC21/slim" xmlns="http://www.loc.gov/mods/v3" exclude-result-prefixes="marc">
  <xsl:output method="xml" indent="yes"/>
  <xsl:template match="marc:record">
    <mods>
      <xsl:for-each select="marc:datafield[@tag='245']">
        <titleInfo>
          <xsl:for-each select="marc:subfield[@code='a']"><title><xsl:value-of select="."/></title></xsl:for-each>
          <xsl:for-each select="marc:subfield[@code='b']"><subTitle><xsl:value-of select="."/></subTitle></xsl:for-each>
        </titleInfo>
      </xsl:for-each>
      <xsl:for-each select="marc:datafield[@tag='100' or @tag='700']/marc:subfield[@code='a']">
        <name><namePart><xsl:value-of select="."/></namePart></name>
      </xsl:for-each>
      <xsl:for-each select="marc:datafield[@tag='260' or @tag='264']">
        <originInfo>
          <xsl:for-each select="marc:subfield[@code='a']"><place><placeTerm type="text"><xsl:value-of select="."/></placeTerm></place></xsl:for-each>
          <xsl:for-each select="marc:subfield[@code='b']"><publisher><xsl:value-of select="."/></publisher></xsl:for-each>
          <xsl:for-each select="marc:subfield[@code='c']"><dateIssued><xsl:value-of select="."/></dateIssued></xsl:for-each>
        </originInfo>
      </xsl:for-each>
      <xsl:for-each select="marc:datafield[@tag='020']/marc:subfield[@code='a']">
        <identifier type="isbn"><xsl:value-of select="."/></identifier>
      </xsl:for-each>
      <xsl:for-each select="marc:controlfield[@tag='001']">
        <recordInfo><recordIdentifier><xsl:value-of select="."/></recordIdentifier></recordInfo>
      </xsl:for-each>
    </mods>
  </xsl:template>
</xsl:stylesheet>
