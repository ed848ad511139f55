<?xml version="1.0" encoding="utf-8"?>
<!-- Shows a system profile (CVSystemProf_<name>.xml) as nested lists: each element with its attributes and text. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes" />

  <xsl:template match="/">
    <html>
      <head>
        <meta charset="utf-8" />
        <title><xsl:value-of select="local-name(*)" /></title>
        <style>body { font-family: sans-serif; font-size: 9pt; } ul { margin: 0; padding-left: 1.5em; } .name { font-weight: bold; }</style>
      </head>
      <body>
        <ul><xsl:apply-templates select="*" /></ul>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="*">
    <li>
      <span class="name"><xsl:value-of select="local-name()" /></span>
      <xsl:for-each select="@*">
        <xsl:text> </xsl:text><xsl:value-of select="local-name()" />=<xsl:value-of select="." />
      </xsl:for-each>
      <xsl:if test="normalize-space(text()) != ''">: <xsl:value-of select="normalize-space(text())" /></xsl:if>
      <xsl:if test="*"><ul><xsl:apply-templates select="*" /></ul></xsl:if>
    </li>
  </xsl:template>
</xsl:stylesheet>
